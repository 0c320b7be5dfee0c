/*
 * Builds a paged report of EU customer revenue over a range of booking periods, one row per
 * customer, EU country, VAT number and EU tax type, with optional per-booking detail rows. The
 * report host calls the IRptInterface members with the same XML parameter string. Body, footer and
 * page count each rebuild the same join from msGetTables and the same filter from msGetClause, so
 * the footer total and the page count cover the same bookings as the body. The customer comes from
 * the booking account, then the contra account, then the linked open item, in that order of
 * preference.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting {
	public class VATEUCustomersList : IRptInterface {
		/// <summary>
		/// Appends the period range caption to the translated title, reading the same cboPeriodFrom
		/// and cboPeriodTo parameters that msGetClause filters on.
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams) {
			string sCaption = Dictionary.gsTranslate(oClientInfo, "EU-Umsatzliste Kunden");

			int lPeriodFrom = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
			int lPeriodTo = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

			return sCaption + Period.gsGetPeriodsCaption(oClientInfo, lPeriodFrom, lPeriodTo);
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString) {
			return string.Empty;
		}

		/// <summary>
		/// Defines seven columns, plus two more when chkShowDetails is set. goGetRptFooter adds one
		/// item per column in the same order, so a column added here needs a matching footer item.
		/// Umsatz is the only column given extra format arguments.
		/// </summary>
		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams) {
			clsRptHeader oHeader = new clsRptHeader();

			oHeader.gAddItem("70", "Kundennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("*", "Matchcode", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("60", "EU Land", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("90", "EU USt.ID", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("80", "Umsatz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 4);
			oHeader.gAddItem("40", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("120", "Typ", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			bool blnShowDetails = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", ""));

			if (blnShowDetails) {
				oHeader.gAddItem("90", "Buchungsnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				oHeader.gAddItem("100", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			}

			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oHeader;
		}

		/// <summary>
		/// Fetches one page of grouped rows, then walks it to fill TaxTypeText row by row, because
		/// the query selects only an empty placeholder for it next to the numeric hiddenTaxType.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage) {
			string sBaseCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, -1);
			bool blnShowDetails = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", ""));
			string sTables = msGetTables(oClientInfo);
			string sSortString = "COALESCE(c1.CustomerNumber, c2.CustomerNumber, c3.CustomerNumber)";
			string sClause = msGetClause(oClientInfo, sParams);
			// The group list must repeat every non-aggregated select expression, including the
			// country and VAT number helpers, or the query fails. Detail mode extends both lists
			// with SessionPosID and DocumentNumber, which splits a customer's total into one row
			// per booking position.
			string sGroupString = "COALESCE(c1.CustomerID, c2.CustomerID, c3.CustomerID),COALESCE(c1.CustomerNumber, c2.CustomerNumber, c3.CustomerNumber),COALESCE(a1.Matchcode, a2.Matchcode, a3.Matchcode),"
							+ msTaxEUCountryField(oClientInfo) + "," + msEUVATNumberField(oClientInfo) + ", " 
							+ "COALESCE(tg.EUTaxType,tg2.EUTaxType)";
			// The revenue sum counts a tax line as positive when its journal position has a
			// DebitAmount and as negative when DebitAmount is NULL. For example, net 100 with a
			// debit and net 30 without one give 70.
			string sSelectString = "COALESCE(c1.CustomerID, c2.CustomerID, c3.CustomerID) as EntityCustomers,COALESCE(c1.CustomerNumber, c2.CustomerNumber, c3.CustomerNumber),"
					+ "COALESCE(a1.Matchcode, a2.Matchcode, a3.Matchcode)," + msTaxEUCountryField(oClientInfo) + "," + msEUVATNumberField(oClientInfo) + ","
					+ "SUM(jt.NetAmountInternal * CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END), " + sBaseCurrUnit.gs2Sql() + ", "
					+ "'' AS TaxTypeText, " + "COALESCE(tg.EUTaxType,tg2.EUTaxType) AS hiddenTaxType";

			if (blnShowDetails) {
				sSelectString += ",j.SessionPosID as EntityBookingSessionPos,j.SessionPosID,j.DocumentNumber";
				sGroupString += ",j.SessionPosID,j.DocumentNumber";
			}

			int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			Recordset oBody = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelectString, sTables, sClause, sGroupString, sSortString, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			while (!oBody.EOF) {
				// Values 1 to 4 get a translated label. Any other value leaves TaxTypeText as the
				// empty string selected by the query.
				switch (oBody["hiddenTaxType"].lValue) {
					case 1:
						oBody["TaxTypeText"].Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Lieferung mit USt.ID");
						break;
					case 2:
						oBody["TaxTypeText"].Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, "ohne USt.ID");
						break;
					case 3:
						oBody["TaxTypeText"].Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Leistung mit USt.ID");
						break;
					case 4:
						oBody["TaxTypeText"].Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Leistung ohne USt.ID");
						break;
				}

				oBody.MoveNext();
			}

			return oBody;
		}

		/// <summary>
		/// Builds a single total row aligned under the header: the label under Matchcode, the sum
		/// under Umsatz and the currency under Wkz. The sum is a separate ungrouped query over the
		/// same tables and filter, so it covers every page, not only the one shown.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam) {
			clsRptFooter oFooter = new clsRptFooter();

			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem(Dictionary.gsTranslate(oClientInfo, "Summe"), PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			// ISNULL turns a sum over no matching lines into 0, so an empty report shows a
			// formatted zero in the total column.
			string sField = "ISNULL(SUM(jt.NetAmountInternal *  CASE WHEN j.DebitAmount IS NULL THEN -1 ELSE 1 END),0)";
			string sUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo, -1);
			bool blnShowDetails = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", ""));

			string sTables = msGetTables(oClientInfo);
			string sClause = msGetClause(oClientInfo, sParams);

			Recordset oSum = DataMethods.grsGetDBRecordset(oClientInfo, sField, sTables, sClause, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (oSum.EOF) oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			else oFooter.gAddItem(Sys.Main.Currencies.gsCurrFormat(oClientInfo, oSum[0].cValue, sUnit, -1), PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			oFooter.gAddItem(sUnit, PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			if (blnShowDetails) {
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}

			return oFooter;
		}

		/// <summary>
		/// Counts distinct journal accounts, or distinct session positions in detail mode, and
		/// rounds up to whole pages. For example, 45 at a page size of 20 gives (44 / 20) + 1 = 3,
		/// and a count of 0 gives 0 pages.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText) {
			int lPageSize = dorrador.Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			bool blnShowDetails = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", ""));
			string sTables = msGetTables(oClientInfo);
			string sClause = msGetClause(oClientInfo, sParams);
			string sField = (blnShowDetails ? "DISTINCT j.SessionPosID" : "DISTINCT j.AccountID");
			int lCount = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sTables, sClause, sField, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lCount > 0) return ((lCount - 1) / lPageSize) + 1;
			else return 0;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue) {
			return null;
		}

		/// <summary>
		/// Joins each tax line to its journal position and tax group, and resolves the customer
		/// three ways. c1 is used when the account is of type 2, c2 when the contra account is of
		/// type 2, and c3 through the open item. tk2/tg2 are joined only for journal position type
		/// 25 and supply the EU tax type when tg has none. sp supplies the booking-level country
		/// and VAT number for the field helpers.
		/// </summary>
		string msGetTables(ClientInfo oClientInfo) {
			StringBuilder oSB = new StringBuilder("tdBookingJournalPos j");
			oSB.Append(" INNER JOIN tdBookingJournalPosTax jt ON j.PosID=jt.JournalPosID");
			oSB.Append(" LEFT JOIN tdTaxKeys tk ON jt.TaxKey=tk.TaxKey");
			oSB.Append(" LEFT JOIN tdTaxGroups tg ON tk.TaxGroup=tg.TaxGroup ");

			oSB.Append(" LEFT JOIN tdCustomers c1 on j.AccountType=2 AND j.AccountID=c1.CustomerID");
			oSB.Append(" LEFT JOIN tdCustomers c2 on j.ContraAccountType=2 AND j.ContraAccountID=c2.CustomerID");
			oSB.Append(" LEFT JOIN tdAddresses a1 ON c1.AddressID=a1.AddressID");

			oSB.Append(" LEFT JOIN tdTaxKeys tk2 ON j.JournalPosType=25 AND j.OpenItemTaxKey=tk2.TaxKey");
			oSB.Append(" LEFT JOIN tdTaxGroups tg2 ON tk2.TaxGroup=tg2.TaxGroup");
			oSB.Append(" LEFT JOIN tdOpenItemsDebtMain op on j.OpenItemID = op.OpenItemID");
			oSB.Append(" LEFT JOIN tdCustomers c3 on op.CustomerID = c3.CustomerID");
			oSB.Append(" LEFT JOIN tdAddresses a2 ON c2.AddressID=a2.AddressID");
			oSB.Append(" LEFT JOIN tdAddresses a3 ON c3.AddressID=a3.AddressID");
			oSB.Append(" LEFT JOIN tdBookingSessionPos sp ON j.SessionPosID = sp.PosID");

			return oSB.ToString();
		}

		/// <summary>
		/// Builds the WHERE clause shared by body, footer and page count. Every filter is ANDed
		/// onto the base condition that a type-2 account is on either side of the booking or that
		/// the journal position is of type 25.
		/// </summary>
		string msGetClause(ClientInfo oClientInfo, string sParams) {
			string sClause = "(j.AccountType=2 OR j.ContraAccountType=2 OR j.JournalPosType=25)";

			// When chkAllDivisions is empty, only bookings of the current division are included.
			if (Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "j.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

			// Each semicolon-separated entry pairs a parameter name with a condition whose $1 is
			// filled from that parameter, giving an optional lower and upper bound on the resolved
			// customer number.
			string sFieldXML = "txtCustomerFromExt:COALESCE(c1.CustomerNumber,c2.CustomerNumber,c3.CustomerNumber)>='$1';txtCustomerToExt:COALESCE(c1.CustomerNumber,c2.CustomerNumber,c3.CustomerNumber)<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sFieldXML, sParams));

			string sCustomerGroup = "";
			string sCustomerGroupName = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboCustomerGroup", "");
			if (sCustomerGroupName.bIsNotNullOrEmpty()) {
				// Without chkSubGroups, the customer group must match exactly. With it, every
				// group whose CustomerGroupTree starts with the chosen group's tree value is
				// included, and a group with no tree value falls back to the exact match.
				if (Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", "").bIsNullOrEmpty()) sCustomerGroup = "COALESCE(c1.CustomerGroup,c2.CustomerGroup,c3.CustomerGroup)=" + DataTools.gsStr2Sql(sCustomerGroupName);
				else {
					string sCustomerGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + DataTools.gsStr2Sql(sCustomerGroupName), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (sCustomerGroupTree.bIsNotNullOrEmpty()) sCustomerGroup = "COALESCE(c1.CustomerGroup,c2.CustomerGroup,c3.CustomerGroup) IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sCustomerGroupTree + "%").gs2Sql() + ")";
					else sCustomerGroup = "COALESCE(c1.CustomerGroup,c2.CustomerGroup,c3.CustomerGroup)=" + DataTools.gsStr2Sql(sCustomerGroupName);
				}
			}

			if (sCustomerGroup.bIsNotNullOrEmpty()) {
				sClause = DataTools.gsClauseAnd(sClause, sCustomerGroup);
			}

			int lPeriodFrom = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodFrom", ""));
			int lPeriodTo = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboPeriodTo", ""));

			// Both period bounds are always added, whatever the parameters hold. VATJournalSum, by
			// contrast, skips a bound of 0.
			sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod>=" + lPeriodFrom.ToString());
			sClause = DataTools.gsClauseAnd(sClause, "j.BookingPeriod<=" + lPeriodTo.ToString());

			string sTaxEUCountry = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboTaxEUCountry", "");
			// The country filter uses the same expression as the select and group lists, so it
			// follows the EURevenueListSourceCustomers setting as well.
			if (sTaxEUCountry.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, msTaxEUCountryField(oClientInfo) + "=" + DataTools.gsStr2Sql(sTaxEUCountry));

			int nShowType = dorrador.Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboShowType", ""));

			// Show type 1 keeps EU tax types 1 and 3, the "with VAT ID" labels in grsGetRptBody.
			// Show type 2 keeps types 2 and 4. Any other value keeps all four. The test reads tg
			// only, so a line whose tax type comes solely from tg2 does not pass.
			switch (nShowType) {
				case 1:
					sClause = DataTools.gsClauseAnd(sClause, "tg.EUTaxType IN (1,3)");
					break;
				case 2:
					sClause = DataTools.gsClauseAnd(sClause, "tg.EUTaxType IN (2,4)");
					break;
				default:
					//default with or without VAT ID
					sClause = DataTools.gsClauseAnd(sClause, "tg.EUTaxType IN (1,2,3,4)");
					break;
			}

			sClause = sClause.gsClauseAnd("jt.PrePayment=0 AND jt.PosFlags<>4");

			// The permission clause is written against tdCustomers alone. It is therefore wrapped
			// in a subquery on the resolved customer ID instead of being applied to the joined
			// aliases.
			string sEntityPermClause = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Customers", "");
			if (sEntityPermClause.bIsNotNullOrEmpty()) {
				sEntityPermClause = "COALESCE(c1.CustomerID,c2.CustomerID,c3.CustomerID) IN (SELECT CustomerID FROM tdCustomers WHERE " + sEntityPermClause + ")";
				sClause = DataTools.gsClauseAnd(sClause, sEntityPermClause);
			}
				
			return sClause;
		}

		/// <summary>
		/// When EURevenueListSourceCustomers is set, the country comes only from the customer
		/// records. Otherwise the booking session position's country takes precedence and the
		/// customer's country is the fallback. msEUVATNumberField reads the same setting, and both
		/// expressions appear in the select, group and filter, which must stay identical.
		/// </summary>
		string msTaxEUCountryField(ClientInfo oClientInfo) {
			if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "EURevenueListSourceCustomers", false)) {
				return "COALESCE(c1.TaxEUCountry, c2.TaxEUCountry, c3.TaxEUCountry)";
			}
			else {
				return "COALESCE(sp.TaxEUCountry,c1.TaxEUCountry, c2.TaxEUCountry, c3.TaxEUCountry)";
			}
		}

		/// <summary>
		/// Follows the same source rule as msTaxEUCountryField. Note that the session position
		/// column is VATNumber, while the customer column is EUVATNumber.
		/// </summary>
		string msEUVATNumberField(ClientInfo oClientInfo) {
			if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "EURevenueListSourceCustomers", false)) {
				return "COALESCE(c1.EUVATNumber,c2.EUVATNumber,c3.EUVATNumber)";
			}
			else {
				return "COALESCE(sp.VATNumber,c1.EUVATNumber,c2.EUVATNumber,c3.EUVATNumber)";
			}
		}
	}
}
