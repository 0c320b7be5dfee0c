/*
 * Lists payments made to suppliers against open items, one row per sub booking with a nonzero
 * payment. msGetClause turns the XML parameters into one filter, and the body, footer and page
 * count all share it so that their rows agree. chkShowCurr switches between an internal-only
 * layout and one that adds external-currency columns, and chkShowMemo appends a memo column. The
 * header, the body select list and the footer placeholders must stay column-for-column in step for
 * each layout. The footer shows grand totals of net payment and cash discount in internal
 * currency.
 */
using System;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.OpenItems
{
	/// <summary>
	/// Report XReportInterface
	/// </summary>
	public class OpenItemsPaymentsCred: IRptInterface
	{
		/// <summary>
		/// Gets the report caption
		/// </summary>
		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Offene Posten Zahlungen an Lieferanten");
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			string sResult = "";


			return sResult;
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			// gbCBool turns the chkShowCurr text into the flag that picks the wider layout. The
			// body and footer read the same flag, so all three agree on the columns.
			bool bShowCurrenceUnitExternal = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowCurr"));

			var oRptHeader = new clsRptHeader();

			oRptHeader.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("50", "Lieferantennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("50", "OP-Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("70", "Fällig-Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("70", "Fällig-Tage", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			if (bShowCurrenceUnitExternal)
			{
				oRptHeader.gAddItem("80", "OP-Betrag (EW)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
				oRptHeader.gAddItem("50", "Wkz (EW)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
				oRptHeader.gAddItem("80", "OP-Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
				oRptHeader.gAddItem("50", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
				oRptHeader.gAddItem("80", "Zahlung (EW)", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oRptHeader.gAddItem("80", "Skonto (EW)", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oRptHeader.gAddItem("50", "Wkz(EW)", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oRptHeader.gAddItem("50", "Zahlung", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oRptHeader.gAddItem("50", "Skonto", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oRptHeader.gAddItem("50", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}
			else
			{
				oRptHeader.gAddItem("50", "OP-Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
				oRptHeader.gAddItem("50", "Zahlung", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oRptHeader.gAddItem("50", "Skonto", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}


			// The memo column is added last, matching MemoText appended last in the body select
			// list.
			if (Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowMemo")))
				oRptHeader.gAddItem("120", "Memo", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			oRptHeader.gbTranslateDescriptions(oClientInfo);
			return oRptHeader;
		}

		/// <summary>
		/// Gets the record set for the report
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{

			Recordset rsSource;
			string sSourceTables, sSourceClause, sSourceGroup;
			string sCurrUnit;
			bool bShowMemo;

			bool bShowCurrenceUnitExternal = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowCurr"));
			sCurrUnit = Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo);

			int lPageLines;
			lPageLines = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

			bShowMemo = Sys.Data.Extensions.bIsNotNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowMemo"));

			string sCheck;
			// The column order here must follow the header. datediff(day, DueDate, DocumentDate)
			// gives the due days: a due date of the 10th and a payment on the 15th gives 5, and
			// early payment gives a negative number.
			sSourceGroup = "tdOpenItemsCredSub.DocumentDate, " +
					" tdSuppliers.SupplierID AS EntitySuppliers, tdSuppliers.SupplierNumber, tdAddresses.Matchcode, " +
					" tdOpenItemsCredMain.OpenItemID AS EntityOpenItemsCred, tdOpenItemsCredMain.OpenItemNr, " +
					" tdOpenItemsCredMain.DueDate, datediff(day,tdOpenItemsCredMain.DueDate,tdOpenItemsCredSub.DocumentDate)";
			if (bShowCurrenceUnitExternal)
			{
				// gsStr2Sql places the internal currency unit as a literal column, so each amount
				// is followed by its unit cell.
				sSourceGroup += ", tdOpenItemsCredMain.SumInvoicedInternal," + Sys.Data.DataTools.gsStr2Sql(sCurrUnit) + " AS CurrUnitInternalOP, tdOpenItemsCredMain.SumInvoiced, tdOpenItemsCredMain.CurrUnit ";
				// Payments are shown net of cash discount, with the discount in the next column,
				// which is the same split the footer totals use.
				sSourceGroup += ", tdOpenItemsCredSub.PayedInternal-tdOpenItemsCredSub.CashDiscountInternal, tdOpenItemsCredSub.CashDiscountInternal," + Sys.Data.DataTools.gsStr2Sql(sCurrUnit) + " AS CurrUnitInternal ";
				sSourceGroup += ", tdOpenItemsCredSub.PayedExternal-tdOpenItemsCredSub.CashDiscountExternal, tdOpenItemsCredSub.CashDiscountExternal, tdOpenItemsCredSub.CurrUnitExternal ";
			}
			else
				sSourceGroup += ", tdOpenItemsCredMain.SumInvoicedInternal, tdOpenItemsCredSub.PayedInternal-tdOpenItemsCredSub.CashDiscountInternal, tdOpenItemsCredSub.CashDiscountInternal  ";

			if (bShowMemo)
				sSourceGroup += ",tdOpenItemsCredMain.MemoText ";

			sSourceTables = msGetTables(oClientInfo, sParams);
			sSourceClause = msGetClause(oClientInfo, sParams);
			sCheck = "tdOpenItemsCredSub.DocumentDate";

			// Only page lPage, holding lPageLines rows, is read from the database.
			rsSource = Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageLines, sSourceGroup, sSourceTables, sSourceClause, "", sCheck);
			while (!rsSource.EOF)
				rsSource.MoveNext();

			return rsSource;
		}

		/// <summary>
		/// Builds and returns a footer.
		/// repeatParam can be specified to indicate the caller on header level
		/// that it should be called again after calling this footer. See XReportInterface
		/// for more.
		/// </summary>
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
            string sSourceValues, sSourceTables, sSourceClause;
			Recordset rsSource;
			var oRptFooter = new clsRptFooter();

			bool bShowCurrenceUnitExternal = Sys.Tools.DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkShowCurr"));

			// Sums the gross internal payment and the discount over the same filter as the body;
			// the net figure is derived below.
			sSourceValues = "SUM( tdOpenItemsCredSub.PayedInternal), SUM( tdOpenItemsCredSub.CashDiscountInternal)";
			sSourceTables = msGetTables(oClientInfo, sParams);
			sSourceClause = msGetClause(oClientInfo, sParams);

			rsSource = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, sSourceValues, sSourceTables, sSourceClause);
			// Empty cells line the totals up under the payment columns, with the "Gesamtsumme"
			// label in the third cell.
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Gesamtsumme"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			// The external layout needs four more spacer cells than the internal one, because of
			// its extra amount and currency columns.
			if (bShowCurrenceUnitExternal)
			{
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			else
			{
				oRptFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}

			

			if (!rsSource.EOF)
			{
                // Net total equals summed payment minus summed discount. For example, paid
                // 1,000.00 with 20.00 discount shows 980.00 and then 20.00.
                oRptFooter.gAddItem(Sys.Tools.StringFunctions.Format(rsSource.get_Item(0).cValue - rsSource.get_Item(1).cValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
                oRptFooter.gAddItem(Sys.Tools.StringFunctions.Format(rsSource.get_Item(1).cValue, "#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			}
			// In the external layout, the internal currency unit closes the row below the last
			// unit column.
			if (bShowCurrenceUnitExternal)
				oRptFooter.gAddItem(Sys.Main.Currencies.gsCurrUnitInternal(oClientInfo), PublicEnums.wfEnumAligns.wfEnumAlignsRight, "");
			
			return oRptFooter;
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
			Recordset rsSource;
			string sSourceCount, sSourceTables, sWhereClause; 
			int rowCount = 0;

			// Selects one OpenItemID per matching sub row, over the same joins and filter as the
			// body, so the count matches the body rows.
			sSourceCount = "SELECT tdOpenItemsCredMain.OpenItemID FROM " + msGetTables(oClientInfo, sParams);
			sWhereClause = msGetClause(oClientInfo, sParams);

			if (Sys.Data.Extensions.bIsNotNullOrEmpty(sWhereClause))
				sSourceCount = sSourceCount + " WHERE " + sWhereClause;
			
			rsSource = Sys.Data.DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSourceCount);
			if (!rsSource.EOF)
				rowCount = rsSource.RecordCount;

			if (rowCount > 0)
			{
				int lPageLines;
				lPageLines = Sys.Main.Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Rounds up. 45 rows with 20 lines per page gives 44/20+1 = 3 pages, and no
				// matching rows gives 0 pages.
				return (rowCount - 1) / lPageLines + 1;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// The inner joins require a supplier and its address. The representative join is a LEFT
		/// JOIN, so items without a representative still appear unless a representative range is
		/// set.
		/// </summary>
		private string msGetTables(ClientInfo oclientinfo, string sParams)
		{
			string sTables = "";
			sTables = "tdOpenItemsCredMain " +
				" INNER JOIN tdOpenItemsCredSub ON tdOpenItemsCredMain.OpenItemID=tdOpenItemsCredSub.OpenItemID " +
				" INNER JOIN tdSuppliers ON tdOpenItemsCredMain.SupplierID = tdSuppliers.SupplierID " +
				" INNER JOIN tdAddresses ON tdSuppliers.AddressID = tdAddresses.AddressID " +
				" LEFT JOIN tdRepresentatives ON tdOpenItemsCredMain.RepresentativeID = tdRepresentatives.RepresentativeID ";

			return sTables;
		}

		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";
			string sText;
			// The base filter keeps sub bookings where either the internal or the Payed amount is
			// nonzero, and it leaves out BookingSource values 3 and 4.
			sClause = "(tdOpenItemsCredSub.PayedInternal<>0 OR tdOpenItemsCredSub.Payed<>0) AND tdOpenItemsCredSub.BookingSource<>3  AND tdOpenItemsCredSub.BookingSource<>4";
		
			if (Sys.Data.Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions")))
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdOpenItemsCredMain.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);

            // Each "parameter:condition" entry ties an XML field to a condition in which $1 stands
            // for that field's value.
            sText = "txtSupplierFromExt:tdSuppliers.SupplierNumber>='$1';txtSupplierToExt:tdSuppliers.SupplierNumber<='$1'";
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sText, sParams));

			string debtorGroup = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup");
			string treeValue;
			// Without chkSupplierSubGroups the group must match exactly. With it, the group's
			// SupplierGroupTree value is used as a LIKE prefix, so a tree "01.02" also takes in
			// "01.02.05". If the group has no tree value, the exact match is used instead.
			if (Sys.Data.Extensions.bIsNotNullOrEmpty(debtorGroup))
			{
				if (Sys.Data.Extensions.bIsNullOrEmpty(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSupplierSubGroups")))
				{
					sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdSuppliers.SupplierGroup=" + Sys.Data.Extensions.gs2Sql(debtorGroup));
				}
				else
				{
					treeValue = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + Sys.Data.Extensions.gs2Sql(debtorGroup));
					if (Sys.Data.Extensions.bIsNotNullOrEmpty(treeValue))
					{
						sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdSuppliers.SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + Sys.Data.Extensions.gs2Sql(treeValue + "%") + ")");
					}
					else
					{
						sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdSuppliers.SupplierGroup=" + Sys.Data.Extensions.gs2Sql(debtorGroup));
					}
				}
			}

			sText = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sText, sParams));


			sText = "txtOpenItemFrom:tdOpenItemsCredMain.OpenItemNr>='$1';txtOpenItemTo:tdOpenItemsCredMain.OpenItemNr<='$1'";
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sText, sParams));


			string sFilterValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
			System.DateTime dtmFilterValue = Sys.Tools.DataTypeFunctions.gdtCDate(sFilterValue);
			if (Sys.Tools.DataTypeFunctions.gbDate(dtmFilterValue) == true)
			{
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdOpenItemsCredSub.DocumentDate>=" + Sys.Data.DataTools.gsDate2Sql(dtmFilterValue));
			}
			sFilterValue = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
			dtmFilterValue = Sys.Tools.DataTypeFunctions.gdtCDate(sFilterValue);
			// The upper date bound is exclusive, at the start of the following day, so bookings
			// carrying a time on the "to" date are still included.
			if (Sys.Tools.DataTypeFunctions.gbDate(dtmFilterValue) == true)
			{
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdOpenItemsCredSub.DocumentDate<" + Sys.Data.DataTools.gsDate2Sql(dtmFilterValue.AddDays(1)));
			}

			// AttributeClause and FilterClause are passed through as ready SQL conditions and
			// AND-ed onto the rest.
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "AttributeClause"));
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "FilterClause"));

			return sClause;
		}
	}
}
