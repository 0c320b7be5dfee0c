/*
 * Produces the supplier open-items report for the reporting framework through IRptInterface:
 * caption, group header text, column header, paged row data, page count and footer totals.
 * goGetRptHeader and grsGetRptBody read the same XML option flags from sParams, so the header
 * columns and the SELECT list follow the same order; columns aliased with an Entity or hidden
 * prefix have no header entry. Body, footer and page count all take their WHERE text from
 * msGetClause, so they filter on the same conditions. The body query fetches one page, then a loop
 * converts amounts into the chosen view currency and fills balance and due-sum cells; the footers
 * query every matching open item again without paging and total them.
 */
using System;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
namespace dorrador.TalsaLor.Reporting.OpenItems
{
	/// <summary>
	/// Keeps no fields; each method reads what it needs from oClientInfo and sParams on every call,
	/// and only goGetRptHeader leaves state behind, in the session cache.
	/// </summary>
	public class OpenItemsCred : IRptInterface
	{
		/// <summary>
		/// Only the fixed title and sParams reach OpenItemsHelper.fsCaption; DateTime.MinValue is
		/// passed as its date argument.
		/// </summary>
		public string gsGetRptCaption( ClientInfo oClientInfo, string sParams )
		{
			// nachfolgende Zeile gibt die Überschrift an
			// Parameter/Argumente:
			// oClientInfo: wie bisher von allen Methoden in gemzentrale0.ocx/gemclient0.ocx
			// sParams: Parameter/Auswahlkriterien/Einschränkungen/Argumente
			// aufgrund der Übergabe sParams sind bei mit Parametern erstellten
			// Berichten unterschiedliche Überschriften möglich
			return OpenItemsHelper.fsCaption( oClientInfo, sParams, "Offene Posten-Liste Lieferanten", DateTime.MinValue);
		}

		public string gsGetRptInfoString( ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString )
		{
			// nachfolgende Zeilen zur Angabe evtl. Zusatzinformationen unter Überschrift und
			// über Listenkopf
			// Parameter/Argumente:
			// oClientInfo: wie bisher von allen Methoden in gemzentrale0.ocx/gemclient0.ocx
			// sParams: Parameter/Auswahlkriterien/Einschränkungen/Argumente
			// nInfoString: 1: beliebig viele Zeilen erlaubt, die unter der/den Überschrift(en) stehen
			//              2: beliebig viele Zeilen erlaubt, die über dem Listenkopf steht
			string sRetVal;

			// hier z.B. im Parameterstring nach Selektionskriterien suchen und entsprechenden Info-Text
			// zusammenstellen
			sRetVal = "";

			// Only the group-header request gets text; every other nInfoString value returns the
			// empty string.
			if ( nInfoString == PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader )
			{

				StringBuilder oSql = new StringBuilder("SELECT tdSuppliers.SupplierNumber, tdAddresses.Matchcode, tdSuppliers.MatchcodeAdd");
				oSql.Append(" FROM tdSuppliers INNER JOIN tdAddresses ON (tdSuppliers.AddressID=tdAddresses.AddressID)");
				// RptGroupValue carries the supplier ID of the group being printed; it passes
				// through glCInt, which yields an int (as its use in moGetRptFooters shows), so
				// only a number goes into the WHERE text.
				oSql.Append(" WHERE SupplierID="+DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")));

				Recordset rsData = DataMethods.grsGetDBRecordsetDirect(oClientInfo, oSql.ToString());

				// Example: supplier number 1001 with matchcode ABC gives $EntitySuppliers$1001 -
				// ABC, and with MatchcodeAdd North it becomes $EntitySuppliers$1001 - ABC, North.
				sRetVal = "$EntitySuppliers$"+rsData.get_Fields("SupplierNumber").sValue+" - "+rsData.get_Fields("Matchcode").sValue;
				if(	rsData.get_Fields("MatchcodeAdd").sValue.bIsNotNullOrEmpty())
					sRetVal += ", "+rsData.get_Fields("MatchcodeAdd").sValue;
			}

			// In sRetVal einen 'Vorspann' für den gesamten Bericht über die Tabellenüberschriften
			// 
			// Man beachte das schon bekannte Präfix $EntitySomething$, welches den Text unterstreicht
			// und entsprechend dem jeweiligen Mandant einfärbt!!!

			return sRetVal;

		}

		/// <summary>
		/// Column order here has to match the SELECT list built in grsGetRptBody, and the footer
		/// cells of moGetRptFooters are laid out against these columns; each option that adds
		/// columns here adds them there under the same condition.
		/// </summary>
		public clsRptHeader goGetRptHeader( ClientInfo oClientInfo, string sParams )
		{
			clsRptHeader oHeader = new clsRptHeader();
			string Suffix;

			// Suffix starts from the REPORT parameter and collects one tag per chosen option; the
			// combined name is written to the session cache at the end.
			Suffix = XmlFunctions.gsGetXMLText(sParams, "REPORT", "");

			bool bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", "").bIsNotNullOrEmpty();
			bool bGroup = XmlFunctions.gsGetXMLText(sParams, "chkGroup", "").bIsNotNullOrEmpty();

			if(
				!bGroup
				)
			{
				// Text angeben, der den Spalteninhalt bestimmt
				oHeader.gAddItem("50", "Lieferantennr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				// Ungrouped rows carry their own supplier columns; in grouped mode the body SELECT
				// returns only rptGroupSupplierID for the supplier, so these three columns are
				// left out.
				oHeader.gAddItem("*", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				oHeader.gAddItem("*", "Zusatz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				Suffix += "ShowNoDetails";
			}
			oHeader.gAddItem("50", "OP-Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "OP-Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Fälligkeit", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Inkassoart", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			// The representative column exists only for users with the WWS edition and only when
			// chkGroupRepresentatives is empty; grsGetRptBody and moGetRptFooters test the same
			// two conditions.
			if( Editions.gbCheckUserEditions(oClientInfo, "WWS") )
			{
				if( XmlFunctions.gsGetXMLText(sParams, "chkGroupRepresentatives", "").bIsNullOrEmpty() )
				{
					oHeader.gAddItem("50", "Vertreter", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
					Suffix += "ShowRepresentative";
				}
			}
			if(	bShowDetails )
			{
				// Datum and Belegnr. line up with DocumentDate and DocumentNr, which the body
				// selects from tdOpenItemsCredSub only in detail mode.
				oHeader.gAddItem("50", "Datum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				oHeader.gAddItem("50", "Belegnr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				Suffix += "ShowDetails";
			}
			// Wkz. through Rest are filled from the view-currency literal and the converted
			// InvoicedInternal, PayedInternal and BalanceInternal columns of the body query.
			oHeader.gAddItem("30", "Wkz.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oHeader.gAddItem("50", "Rechnung", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Zahlung", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			oHeader.gAddItem("50", "Rest", PublicEnums.wfEnumAligns.wfEnumAlignsRight);

			if(	XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr", "").bIsNotNullOrEmpty() )
			{
				// These four columns line up with the oi.CurrUnit group of the SELECT, added under
				// the same chkShowOICurr flag.
				oHeader.gAddItem("40", "Wkz. OP", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				oHeader.gAddItem("50", "Rechnung OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oHeader.gAddItem("50", "Zahlung OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				oHeader.gAddItem("50", "Rest OP", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
				Suffix += "ShowOICurr";
			}
			if(	XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty() )
			{
				oHeader.gAddItem("120", "Memo", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
				// Example: REPORT empty, no grouping, no WWS edition, details and memo chosen give
				// the cached name OpenItemsCredShowNoDetailsShowDetailsShowMemo.
				Suffix += "ShowMemo";
			}
			oHeader.gAddItem("10", "!", PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			// From here each column gets two further arguments, a field name (empty for most) and
			// 512, which the columns above do not pass.
			oHeader.gAddItem("50", "Liefersperre", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("150", "Belegbetreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "ReferenceText", 512);
			oHeader.gAddItem("100", "Belegnr", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "OrderNumber", 512);
			oHeader.gAddItem("50", "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "OrderDate", 512);
			// Belegbuchungsdatum appears only in detail mode and Letzte Bewegung only without it,
			// so exactly one of the two is present, matching OrderBookingDate or LastSub in the
			// SELECT.
			if (bShowDetails)
			{
				oHeader.gAddItem("50", "Belegbuchungsdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "OrderBookingDate", 512);
			}
			oHeader.gAddItem("50", "BS", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("120", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("120", "Zahlungssperre", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			if ( !bShowDetails ) oHeader.gAddItem("150", "Letzte Bewegung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			oHeader.gAddItem("120", "Termin Skonto1", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("120", "Termin Skonto2", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("80", "Skonto1,%", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("80", "Skonto2,%", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("120", "Rechnung (Skonto1)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("120", "Rechnung (Skonto2)", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("120", "Fällige Summe", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", 512);
			oHeader.gAddItem("50", "Bu.Nr.", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", 512);
			
			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			// Einstellung des Offene Posten-Listenname im Cache, damit der Report beim Params-Assistent
			// die entsprechenden Standard-Gruppierungen anbieten kann
			oClientInfo.oSessionCache.gbSetValue("Reporting", "Settings", "Name", "OpenItemsCred"+Suffix);

			return oHeader;
		}

		/// <summary>
		/// Builds one SELECT from the option flags, fetches page lPage with the reporting page
		/// size, then edits that page in place: conversion into the view currency, balance and
		/// due-sum text, booking links, and in detail mode one visible set of item cells per open
		/// item. Cells the loops write into are created in SQL as placeholders (CONVERT(CHAR, NULL)
		/// or '' AS ...) so they already exist in the recordset.
		/// </summary>
		public Recordset grsGetRptBody( ClientInfo oClientInfo, string sParams, int lPage )
		{
			int lPageSize;
			bool bRepresentativeAvail;
			bool bGroup;
			bool bShowOICurr;
			bool bShowDetails;
			bool bShowMemo;
			decimal cInvoicedInternal;
			decimal cPayedInternal; 
			string sCurrencyView;
			bool bCurrUnitInternal;

			lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
			bRepresentativeAvail = Editions.gbCheckUserEditions(oClientInfo, "WWS");
			bGroup = XmlFunctions.gsGetXMLText(sParams, "chkGroup", "").bIsNotNullOrEmpty();
			bShowOICurr = XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr", "").bIsNotNullOrEmpty();
			bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", "").bIsNotNullOrEmpty();
			bShowMemo = XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty();
			// 11.07.12: Option GetCurrUnitInternal (Wunschauswahl aus Overrides) beachten
			// Wird die interne Wkz. als Ansicht gewählt, zeigt der Bericht Umrechnungsergebnisse, die sich von den
			// gespeicherten Distributionswerten unterscheiden können. Grund sind unterschiedliche Ursprungs-
			// periode des Datensatzes zu der in den jeweiligen Vorgangspositionen gespeicherten Periode.
			sCurrencyView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", "");
			// bCurrUnitInternal decides whether rows in another currency are converted from the
			// stored internal amounts, whose currency is looked up per booking period, or from the
			// amounts in the open item's own currency.
			bCurrUnitInternal = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrencyView);


			StringBuilder oSql = new StringBuilder();

			// der select-Teil hängt davon ab, ob ein ORDER BY-Felder angegeben wird:
			// bei einem solchen muß dieses in beiden select-Teilen angegeben sein
			// Einhaltung der Feldreihenfolge bei UNION SELECT ist wichtig!
			if( bGroup ) oSql.Append("SELECT tdSuppliers.SupplierID AS rptGroupSupplierID,");
			else
			{
				// Ungrouped rows carry EntitySuppliers plus the three supplier columns of the
				// header; the grouped branch returns only rptGroupSupplierID.
				oSql.Append("SELECT tdSuppliers.SupplierID AS EntitySuppliers, tdSuppliers.SupplierNumber, tdAddresses.Matchcode, tdSuppliers.MatchcodeAdd,");
			}
			oSql.Append("oi.OpenItemID AS EntityOpenItemsCred,");
			oSql.Append("oi.OpenItemNr, oi.InitialDate, oi.DueDate,");
			oSql.Append("tdCollectionTypes.CollectionTypeDesc,");
			if( bRepresentativeAvail )
			{
				if( XmlFunctions.gsGetXMLText(sParams, "chkGroupRepresentatives", "").bIsNullOrEmpty() ) oSql.Append("tdRepresentatives.RepresentativeNumber,");
			}
			// 07.06.2011: UI->Server Übertragung optimiert: Spaltenauswahl gemäß der im UI geforderten
			//             Spaltenanordnung
			// 30.08.12: bShowOICurr hinzu
			if( bShowDetails ) 
			{
				oSql.Append("tdOpenItemsCredSub.DocumentDate, tdOpenItemsCredSub.DocumentNr,");
				// The view currency goes in as a text literal through gs2Sql, so every row shows
				// the same Wkz. value; the item's real currency travels in hiddenCurr.
				oSql.Append(sCurrencyView.gs2Sql());
				// In detail mode the amounts belong to one sub-row, while hiddenBalance and
				// hiddenBalanceInternal are totals of the whole open item; the second pass writes
				// those totals only on the last sub-row of each item.
				oSql.Append(",tdOpenItemsCredSub.Invoiced AS InvoicedInternal,");
				// Paid amounts include cash discount, e.g. Payed 490 and CashDiscount 10 show 500,
				// so an invoice of 500 leaves a balance of 0.
				oSql.Append("tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount AS PayedInternal,");
				// BalanceInternal starts as an empty character column and is later filled with
				// formatted text, so it carries strings, not numbers.
				oSql.Append("CONVERT(CHAR, NULL) AS BalanceInternal,");
				oSql.Append("oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount AS hiddenBalance,");
				oSql.Append("tdOpenItemsCredSub.InvoicedInternal AS hiddenInvoicedInternal,");
				oSql.Append("(tdOpenItemsCredSub.PayedInternal) AS hiddenPayedInternal,");
				oSql.Append("(oi.SumInvoicedInternal-oi.SumPayedInternal) AS hiddenBalanceInternal,");
				oSql.Append("tdOpenItemsCredSub.BookingDate AS hiddenBookingDate,");
				if( bShowOICurr )
				{
					oSql.Append("oi.CurrUnit, tdOpenItemsCredSub.Invoiced,");
					oSql.Append("tdOpenItemsCredSub.Payed+tdOpenItemsCredSub.CashDiscount,");
					oSql.Append("CONVERT(CHAR, NULL) AS Balance,");
				}
			}
			else
			{
				oSql.Append(sCurrencyView.gs2Sql());
				oSql.Append(",oi.SumInvoiced AS InvoicedInternal,");
				oSql.Append("(oi.SumPayed+oi.SumCashDiscount) AS PayedInternal,");
				oSql.Append("CONVERT(CHAR, NULL) AS BalanceInternal,");
				oSql.Append("oi.SumInvoicedInternal AS hiddenInvoicedInternal,");
				oSql.Append("(oi.SumPayedInternal) AS hiddenPayedInternal,");
				oSql.Append("oi.InitialDate AS hiddenInitialDate,");
				if( bShowOICurr )
				{
					// Without details the balance in the item currency is computed directly in
					// SQL; in detail mode the Balance column is a placeholder filled once per open
					// item by the second pass.
					oSql.Append("oi.CurrUnit, oi.SumInvoiced,");
					oSql.Append("oi.SumPayed+oi.SumCashDiscount,");
					oSql.Append("oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount,");
				}
			}
			if( bShowMemo ) oSql.Append("oi.MemoText,");
			// The ! column shows ! for items with a non-zero WaitState; the next column shows the
			// translated yes word when the supplier's isFreezed is non-zero.
			oSql.Append("CASE oi.WaitState WHEN 0 THEN '' ELSE '!' END");
			string sYes = Dictionary.gsTranslate(oClientInfo, "Ja");
			oSql.Append(",CASE tdSuppliers.isFreezed WHEN 0 THEN '' ELSE '"+sYes+"' END");
            // hiddenCurr is the item currency that the loop compares with the view currency to
            // decide whether conversion is needed.
            oSql.Append(",oi.CurrUnit as hiddenCurr");

            // Each purchase-order look-up column is computed only if the user's column setting
            // shows it; otherwise a placeholder with the same alias keeps the column count and
            // order unchanged.
            bool bShowRefText = ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsCred", "Belegbetreff", true);
            if (bShowRefText)
            {
                if (bShowDetails)
                {
                    // MAX picks one ReferenceText when several purchase orders of the supplier
                    // match the document number, either as OrderNumber or as ReferenceOrderNumber.
                    oSql.Append(", (SELECT MAX(po.ReferenceText) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (tdOpenItemsCredSub.DocumentNr=po.OrderNumber OR tdOpenItemsCredSub.DocumentNr=po.ReferenceOrderNumber)) AS RefText ");
                }
                else
                {
                    oSql.Append(", (SELECT MAX(po.ReferenceText) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (oi.OpenItemNr=po.OrderNumber OR oi.OpenItemNr=po.ReferenceOrderNumber)) AS RefText ");
                }
            }
            else
            {
                oSql.Append(",'' AS RefText");
            }

			// 09.10.2012: Wenn Sortierung nach OrderNr angefordert WIRD muss diese zwingend benötigt werden.
			string sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");
            // Sorting by OrderNr puts that alias into ORDER BY, so the column is computed whenever
            // that sort is chosen, even if the setting hides it.
            bool bShowOrderNr = ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsCred", "Belegnr", true) || sOrder == "OrderNr";
            if (bShowOrderNr)
            {
                if (bShowDetails)
                {
                    oSql.Append(", (SELECT MAX(po.OrderNumber) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (tdOpenItemsCredSub.DocumentNr=po.OrderNumber OR tdOpenItemsCredSub.DocumentNr=po.ReferenceOrderNumber)) AS OrderNr ");
                }
                else
                {
                    oSql.Append(", (SELECT MAX(po.OrderNumber) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (oi.OpenItemNr=po.OrderNumber OR oi.OpenItemNr=po.ReferenceOrderNumber)) AS OrderNr ");
                }
            }
            else
            {
                oSql.Append(",'' AS OrderNr");
            }
            
            bool bShowOrderDate = ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsCred", "Belegdatum", true);
            if (bShowOrderDate)
            {
                if (bShowDetails)
                {
                    // OrderDate falls back to the sub-row's DocumentDate when no purchase order
                    // matches.
                    oSql.Append(", ISNULL((SELECT MAX(po.OrderDate) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (tdOpenItemsCredSub.DocumentNr=po.OrderNumber OR tdOpenItemsCredSub.DocumentNr=po.ReferenceOrderNumber)), tdOpenItemsCredSub.DocumentDate) AS OrderDate ");
                }
                else
                {
                    // Without details the fallback is the latest DocumentDate among the item's
                    // sub-rows.
                    oSql.Append(", ISNULL((SELECT MAX(po.OrderDate) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (oi.OpenItemNr=po.OrderNumber OR oi.OpenItemNr=po.ReferenceOrderNumber)),(SELECT MAX(DocumentDate) FROM tdOpenItemsCredSub s WHERE s.OpenItemID=oi.OpenItemID)) AS OrderDate ");
                }
            }
            else
            {
                oSql.Append(",NULL AS OrderDate");
            }

            bool bShowOrderBookingDate = ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsCred", "Belegbuchungsdatum", true);
            // OrderBookingDate exists only in detail mode, matching the header's
            // Belegbuchungsdatum column.
            if (bShowDetails)
            {
                if (bShowOrderBookingDate)
                {
                    oSql.Append(", (SELECT MAX(po.BookingDate) FROM tdPurchaseOrders po WHERE oi.SupplierID=po.SupplierID AND (tdOpenItemsCredSub.DocumentNr=po.OrderNumber OR tdOpenItemsCredSub.DocumentNr=po.ReferenceOrderNumber)) AS OrderBookingDate");
                }
                else
                {
                    oSql.Append(",'' AS OrderBookingDate");
                }
            }
			// Betriebsstätte
			oSql.Append(", oi.DivisionNr, d.DivisionDesc");
			// PaymentBlocked
			oSql.Append(", CASE WHEN oi.PaymentBlocked <> 0 THEN " + Dictionary.gsTranslate(oClientInfo, "Ja").gs2Sql());
			oSql.Append(" ELSE " + Dictionary.gsTranslate(oClientInfo, "Nein").gs2Sql() + " END");
			if(!bShowDetails)
			{ // 09.10.2012: Letzte Bewegung einblenden
				// Letzte Bewegung is the latest DocumentDate among the item's sub-rows, or an
				// empty placeholder when the setting hides it.
				if (ReportingTools.gbSettingShowCol(oClientInfo, "OpenItemsCred", "Letzte Bewegung", true)) oSql.Append(",(SELECT MAX(DocumentDate) FROM tdOpenItemsCredSub s WHERE s.OpenItemID=oi.OpenItemID) AS LastSub");
                else oSql.Append(",'' AS LastSub");
			}

			// Skonto Felder
			oSql.Append(",oi.DueDateCashDiscount1");
			oSql.Append(",oi.DueDateCashDiscount2");
			oSql.Append(",oi.CashDiscountPercentage1");
			oSql.Append(",oi.CashDiscountPercentage2");
			// Discount applies to the discountable sum only when HasSumCashDiscountable is -1:
			// SumInvoiced 1000, discountable 800, 2 percent gives 1000 - 16 = 984; with any other
			// flag value it gives 1000 - 20 = 980.
			oSql.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage1/100) AS SumToPay1");
			oSql.Append(",(oi.SumInvoiced - (case oi.HasSumCashDiscountable when -1 then oi.SumInvoicedCashDiscountable else oi.SumInvoiced end)*oi.CashDiscountPercentage2/100) AS SumToPay2");
			// DueSum starts empty and receives text in the loop: 0 while the item is not yet due,
			// otherwise its BalanceInternal text.
			oSql.Append(",'' AS DueSum");
			//Einzelpostenzuordnung

			if(bShowDetails)
			{
				// The booking reference comes from the sub-row in detail mode and from the main
				// item otherwise; the loop clears both columns unless hiddenBookingSource is 1.
				oSql.Append(",tdOpenItemsCredSub.BookingID AS EntityBookingSessionPos,tdOpenItemsCredSub.BookingID,tdOpenItemsCredSub.BookingSource AS hiddenBookingSource");
			}
			else
			{
				oSql.Append(",oi.BookingID AS EntityBookingSessionPos,oi.BookingID,oi.BookingSource AS hiddenBookingSource");
			}
			// vorhandene(n) Tabelle(n) bzw. Tabellenkombination(en) festlegen
			oSql.Append(" FROM tdOpenItemsCredMain oi INNER JOIN tdSuppliers ON tdSuppliers.SupplierID=oi.SupplierID");
			oSql.Append(" INNER JOIN tdAddresses ON tdAddresses.AddressID=tdSuppliers.AddressID");
			oSql.Append(" LEFT JOIN tdCollectionTypes ON tdCollectionTypes.CollectionTypeID=oi.CollectionType");
			if( bRepresentativeAvail ) oSql.Append(" LEFT JOIN tdRepresentatives ON tdRepresentatives.RepresentativeID=oi.RepresentativeID");
			if( bShowDetails )
			{
				// The inner join yields one row per sub-row and drops items without any;
				// glGetRptPageCount adds the same join so its row count follows the same rule.
				oSql.Append(" INNER JOIN tdOpenItemsCredSub ON tdOpenItemsCredSub.OpenItemID=oi.OpenItemID");
			}
			oSql.Append(" LEFT JOIN tdDivisions d ON oi.DivisionNr=d.DivisionID");

			// und die Einschränkungen/Auswahlkriterien einfügen
			string sClause = msGetClause(oClientInfo, sParams);
			// An empty clause leaves the query without WHERE, so every open item would be listed.
			if( sClause.bIsNotNullOrEmpty() )
			{
				oSql.Append(" WHERE ");
				oSql.Append(sClause);
			}

			oSql.Append(" ORDER BY ");

			// An empty sort or one with characters outside letters, digits, underscore, dot, comma
			// and space falls back to supplier number; the names SupplierNumber and Matchcode are
			// mapped to qualified columns, any other value goes in as written.
			if( sOrder.bIsNullOrEmpty() ) sOrder = "tdSuppliers.SupplierNumber";
			else if( !System.Text.RegularExpressions.Regex.IsMatch(sOrder, @"^[A-Za-z0-9_., ]+$") ) sOrder = "tdSuppliers.SupplierNumber";
			switch( sOrder )
			{
				case "SupplierNumber":
					sOrder = "tdSuppliers.SupplierNumber";
					break;
				case "Matchcode":
					sOrder = "tdAddresses.Matchcode";
					break;
			}
			oSql.Append(sOrder);
			// Tie-breakers follow the chosen sort: Matchcode gives ORDER BY
			// tdAddresses.Matchcode,tdSuppliers.SupplierNumber,OpenItemNr, and detail mode adds
			// OpenItemSubID so sub-rows of one item stay in order.
			if( sOrder != "tdSuppliers.SupplierNumber") oSql.Append(",tdSuppliers.SupplierNumber");
			if( sOrder != "OpenItemNr") oSql.Append(",OpenItemNr");
			if( bShowDetails ) oSql.Append(",OpenItemSubID");

			// bookingDate is the client's current booking date; an item counts as due once
			// bookingDate has reached its DueDate.
			DateTime bookingDate = oClientInfo.oClientProperties.dtBookingDate;


			// Only page lPage of lPageSize rows is fetched, so all further work touches at most
			// lPageSize rows.
			Recordset rsData = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, oSql.ToString());

			// An empty page is returned untouched; the detail pass below needs at least one row
			// when it steps back from EOF.
			if (rsData.EOF) return rsData;

			// Sub-row query template; the numeric OpenItemID is appended for each open item.
			string sSub = "SELECT BookingDate,InvoicedInternal,(PayedInternal) as PayedInternal FROM tdOpenItemsCredSub WHERE OpenItemID=";
			while (!rsData.EOF)
			{
				// Rows already in the view currency keep their SQL amounts; the comparison ignores
				// case under the current culture.
				if ( ! String.Equals(rsData.get_Item("hiddenCurr").sValue, sCurrencyView, StringComparison.CurrentCultureIgnoreCase ))
				{
					if ( bCurrUnitInternal )
					{
						if( bShowDetails )
						{
							// In detail mode each sub-row is converted from the internal currency
							// of its own booking period, using its booking date.
							DateTime bookingDateArg = rsData.get_Item("hiddenBookingDate").dtValue;
							int nPeriod = Period.glDate2Period(oClientInfo, bookingDateArg);
							string currUnitInternal = Currencies.gsCurrUnitInternal (oClientInfo, nPeriod);
							rsData.get_Item("InvoicedInternal").Value = Currencies.gcCurrConvert(oClientInfo,
								rsData.get_Item("hiddenInvoicedInternal").cValue,
								bookingDateArg,
								currUnitInternal, 0,sCurrencyView, 0, true);
							rsData.get_Item("PayedInternal").Value = Currencies.gcCurrConvert(oClientInfo,
								rsData.get_Item("hiddenPayedInternal").cValue,
								bookingDateArg, 
								currUnitInternal, 0, sCurrencyView, 0, true);
						}
						else
						{							
							// Without details one main row stands for many sub-rows, so each
							// sub-row is read, converted with its own period's internal currency
							// and summed; an item without sub-rows gets 0 for both amounts.
							int lOpenItemID = rsData.get_Item("EntityOpenItemsCred").lValue;
							cInvoicedInternal = cPayedInternal = 0;

							Recordset rsSub = DataMethods.grsGetDBRecordsetDirect( oClientInfo, sSub + lOpenItemID);
							while(!rsSub.EOF)
							{
								DateTime subBookingDate = rsSub.get_Item("BookingDate").dtValue;

								int nPeriod =  Period.glDate2Period(oClientInfo, subBookingDate);
								string currUnitInternal = Currencies.gsCurrUnitInternal (oClientInfo, nPeriod);

								cInvoicedInternal +=
									Currencies.gcCurrConvert(oClientInfo,
									rsSub.get_Item("InvoicedInternal").cValue,
									subBookingDate,
									currUnitInternal,
									0, sCurrencyView, 0, true); 
								cPayedInternal += Currencies.gcCurrConvert(oClientInfo,
									rsSub.get_Item("PayedInternal").cValue,
									subBookingDate,
									currUnitInternal,
									0, sCurrencyView, 0, true);
								rsSub.MoveNext();
							}
							rsData.get_Item("InvoicedInternal").Value = cInvoicedInternal;
							rsData.get_Item("PayedInternal").Value = cPayedInternal;
						}

					}
					else
					{
						// Total Währung
						string currOpenItemUnit = rsData.get_Item("hiddenCurr").sValue;

						// Otherwise the amounts already in the columns, which are in the item
						// currency, are converted from hiddenCurr, with -1 in the position where
						// the other branches pass a date.
						rsData.get_Item("InvoicedInternal").Value = Currencies.gcCurrConvert(oClientInfo,
							rsData.get_Item("InvoicedInternal").cValue,
							-1,
							currOpenItemUnit,
							0, sCurrencyView, 0,true);
						rsData.get_Item("PayedInternal").Value = Currencies.gcCurrConvert(oClientInfo,
							rsData.get_Item("PayedInternal").cValue,
							-1,
							currOpenItemUnit,
							0, sCurrencyView, 0,true);

					}
				}
				if( !bShowDetails )
				{
					// Without details each row is a whole item, so its cells are set here:
					// invoiced 1200 and paid 200 give the formatted text of 1000, and DueSum
					// copies that text once bookingDate has reached DueDate, else 0.
					rsData.get_Fields("BalanceInternal").Value = StringFunctions.Format(rsData.get_Item("InvoicedInternal").cValue - rsData.get_Item("PayedInternal").cValue,"#,##0.00");
					if( bookingDate < rsData.get_Item("DueDate").dtValue ) rsData.get_Fields("DueSum").Value = "0";
					else rsData.get_Fields("DueSum").Value =  rsData.get_Fields("BalanceInternal").sValue;
				}
				// Only rows whose hiddenBookingSource is 1 keep BookingID and the
				// EntityBookingSessionPos link; all others are set to null.
				if( rsData.get_Fields("hiddenBookingSource").sValue != "1" ) 
				{
					rsData.get_Fields("BookingID").Value = null;
					rsData.get_Fields("EntityBookingSessionPos").Value = null;
				}

				rsData.MoveNext();
			}
			// Second pass over the page in detail mode: all rows of one open item are adjacent,
			// its item cells stay only on the first row, and its totals are written on the last
			// row.
			if( bShowDetails )
			{
				rsData.MoveFirst();
				string sOpenItemNr = "";

				while (!rsData.EOF)
				{
					// Continuation rows of the same item have their item cells blanked and dates
					// set to 0; sOpenItemNr keeps the number from the item's first row, because
					// OpenItemNr itself is blanked here.
					if( rsData.get_Fields("OpenItemNr").sValue == sOpenItemNr )
					{
						rsData.get_Fields("OpenItemNr").Value = "";
						rsData.get_Fields("DueDate").Value = 0;
						rsData.get_Fields("InitialDate").Value = 0;
						rsData.get_Fields("CollectionTypeDesc").Value = "";
						if( bRepresentativeAvail ) rsData.get_Fields("RepresentativeNumber").Value = "";
						if( bShowMemo ) rsData.get_Fields("MemoText").Value = "";
					}
					else
					{
						// On the first row of a new item, step back to the last row of the
						// previous item, write that item's totals there, then step forward again;
						// the empty sOpenItemNr skips this on the first row of the page.
						if( sOpenItemNr.bIsNotNullOrEmpty() )
						{
							rsData.MovePrevious();
							// Balance muss vorher schon konvertiert werden, daher hier gesondert
							// Wert des vorgemerkten Datensatzes ist fertig aufbereitet und kann gesetzt werden
							if( bShowOICurr ) rsData.get_Fields("Balance").Value = StringFunctions.Format(rsData.get_Fields("hiddenBalance").cValue,"#,##0.00");

							// vorgemerkter Datensatz zur Berechnung vorbereiten
							if( String.Equals(rsData.get_Item("hiddenCurr").sValue, sCurrencyView, StringComparison.CurrentCultureIgnoreCase ))
							    cInvoicedInternal=rsData.get_Fields("hiddenBalance").cValue;
							else if ( bCurrUnitInternal )
							{																
								// The internal balance is converted with the internal currency of
								// the period of this row's booking date.
								DateTime bookingDateArg = rsData.get_Item("hiddenBookingDate").dtValue;
								int nPeriod = Period.glDate2Period(oClientInfo, bookingDateArg);
								string currUnitInternal = Currencies.gsCurrUnitInternal (oClientInfo, nPeriod);
								cInvoicedInternal = Currencies.gcCurrConvert(
									oClientInfo, 
									rsData.get_Fields("hiddenBalanceInternal").cValue,
									bookingDateArg,
									currUnitInternal, 0, sCurrencyView, 0, true);
							}
							else
							{
								// wenn dieser Vorgang in einer nicht erwarteten Währung geschrieben wird,
								// dann diesen Vorgang in den beiden Wkz. noch entsprechen konvertieren
								cInvoicedInternal = Currencies.gcCurrConvert(
									oClientInfo, 
									rsData.get_Fields("hiddenBalance").cValue,
									-1,
									rsData.get_Item("hiddenCurr").sValue,
									0, sCurrencyView, 0,true);
							}
							rsData.get_Fields("BalanceInternal").Value = StringFunctions.Format(cInvoicedInternal,"#,##0.00");
							// DueDate reads 0 on a continuation row blanked above; such a row,
							// like any item not yet due, gets DueSum 0.
							if(rsData.get_Item("DueDate").sValue == "0" || bookingDate < rsData.get_Item("DueDate").dtValue) rsData.get_Fields("DueSum").Value = "0";
							else rsData.get_Fields("DueSum").Value =  rsData.get_Fields("BalanceInternal").sValue;
							rsData.MoveNext();
						}
						// Remember the current item number for comparison with the following rows.
						sOpenItemNr = rsData.get_Fields("OpenItemNr").sValue;
					}
					rsData.MoveNext();
				}
				// 27.09.2011: Letzen Datensatz ebenfalls betrachten
				rsData.MovePrevious();
				// Balance muss vorher schon konvertiert werden, daher hier gesondert
				// Wert des vorgemerkten Datensatzes ist fertig aufbereitet und kann gesetzt werden
				if( bShowOICurr ) rsData.get_Fields("Balance").Value = StringFunctions.Format(rsData.get_Fields("hiddenBalance").cValue,"#,##0.00");

				// vorgemerkter Datensatz zur Berechnung vorbereiten
				if( String.Equals(rsData.get_Item("hiddenCurr").sValue, sCurrencyView, StringComparison.CurrentCultureIgnoreCase ))
				    cInvoicedInternal=rsData.get_Fields("hiddenBalance").cValue;
				else if ( bCurrUnitInternal )
				{
					// The loop ends at EOF before the last item's totals are written, so the same
					// balance steps run once more on the final row.
					DateTime bookingDateArg = rsData.get_Item("hiddenBookingDate").dtValue;
					int nPeriod = Period.glDate2Period(oClientInfo, bookingDateArg);
					string currUnitInternal = Currencies.gsCurrUnitInternal (oClientInfo, nPeriod);
					cInvoicedInternal = Currencies.gcCurrConvert(
						oClientInfo,
						rsData.get_Fields("hiddenBalanceInternal").cValue,
						bookingDateArg,
						currUnitInternal, 0, sCurrencyView, 0, true);
				}
				else
				{
					// wenn dieser Vorgang in einer nicht erwarteten Währung geschrieben wird,
					// dann diesen Vorgang in den beiden Wkz. noch entsprechen konvertieren
					cInvoicedInternal = Currencies.gcCurrConvert(
						oClientInfo,
						rsData.get_Fields("hiddenBalance").cValue,
						-1,
						rsData.get_Item("hiddenCurr").sValue,
						0, sCurrencyView, 0,true);
				}
				rsData.get_Fields("BalanceInternal").Value = StringFunctions.Format(cInvoicedInternal,"#,##0.00");
				if(rsData.get_Item("DueDate").sValue == "0" || bookingDate < rsData.get_Item("DueDate").dtValue) rsData.get_Fields("DueSum").Value = "0";
				else rsData.get_Fields("DueSum").Value =  rsData.get_Fields("BalanceInternal").sValue;
				// Moving forward again leaves the recordset at EOF, as the non-detail path does.
				rsData.MoveNext();
			}
			// dann das Recordset zurückgeben
			return rsData;
		}

		/// <summary>
		/// Report footer: passes an empty group value, and only a positive converted group value
		/// narrows moGetRptFooters to one supplier, so this gives the totals of all suppliers.
		/// </summary>
		public clsRptFooter goGetRptFooter( ClientInfo oClientInfo, string sParams, ref string sRepeatParam )
		{
			// nachfolgende Zeilen geben die Summen am Ende des Berichts an

			/* alternativ können auch Gruppensummen ausgegeben werden:
			   dazu muß die Einstellung (wenn der Parameterspeicher zur Anwendung kommt) 
			   in der Tabelle tdRptDescriptions.MainGroupDesc bzw. tdRptDescriptions.SubGroupDesc
			   vorgenommen werden:
			   es wird die Methode aufgerufen, wenn der Wert des jeweiligen Gruppierfeldes von
			   einem Datensatz zum nachfolgenden wechselt.
			   der 3. Parameter vntGroupValue übergibt den Wert des Gruppierfeldes vor dem Wechsel, so daß
			   also hier die erforderliche Anzahl von Recordsets abgesetzt werden kann bzw. passende Werte
			   im Falle einer Einschränkung des Inhalts.
			 */
			return moGetRptFooters( oClientInfo, sParams, "");
		}

		/// <summary>
		/// vntGroupValue is the supplier ID of the group that just ended; moGetRptFooters filters
		/// on it when it converts to a positive number.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter( ClientInfo oClientInfo, string sParams, object vntGroupValue )
		{
			// nachfolgende Zeilen für die Feststellung und Ausgabe von Gruppensummen
			return moGetRptFooters( oClientInfo, sParams, vntGroupValue);
		}

		/// <summary>
		/// Counts the rows the body query would return and turns the count into a number of pages.
		/// </summary>
		public int glGetRptPageCount( ClientInfo oClientInfo, string sParams, ref string sInfoText )
		{
			// nachfolgende Zeilen sind nur erforderlich, wenn in der Listenvorgabe
			// der Value für Property HasPageCount <> 1  ist.
			// es sollte dann die Anzahl der Recordsets (Seiten) ermittelt werden, die der gmClient
			// anschließend für die Params-gestützte Auswahl der jeweiligen Seiten verwenden kann.
			// wie man die Anzahl der Recordsets ermittelt, hängt vom zugrundeliegenden Datenmodell ab.

			StringBuilder oSql = new StringBuilder();
			oSql.Append("tdOpenItemsCredMain oi INNER JOIN tdSuppliers ON tdSuppliers.SupplierID=oi.SupplierID");
			oSql.Append(" INNER JOIN tdAddresses ON tdAddresses.AddressID=tdSuppliers.AddressID");
			oSql.Append(" LEFT JOIN tdCollectionTypes ON tdCollectionTypes.CollectionTypeID=oi.CollectionType");
			if( Editions.gbCheckUserEditions(oClientInfo, "WWS") ) oSql.Append(" LEFT JOIN tdRepresentatives ON tdRepresentatives.RepresentativeID=oi.RepresentativeID");

            // 23.11.16: tdOpenItemsCredSub hineinziehen/joinen, da ansonsten bei mehreren Subs (z.B. Verrechnung) 
            // mehrere Zeilen kommen und in der Count-Query auch mehrere Zeilen, i.e. die Zeilen-Anzahl wird zu hoch geschätzt!
            bool bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", "").bIsNotNullOrEmpty();
            // Detail mode joins tdOpenItemsCredSub just as the body does, so the count is per
            // sub-row there.
            if (bShowDetails) oSql.Append(" INNER JOIN tdOpenItemsCredSub ON tdOpenItemsCredSub.OpenItemID=oi.OpenItemID");

            // Uses the body's FROM part apart from the tdDivisions join, and the same msGetClause.
            int lRecordCount = DataMethods.glGetDBCount(oClientInfo, oSql.ToString(), msGetClause(oClientInfo, sParams), "1", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// lRecordCount liefert die Gesamtzahl der Recordsets
			// von denen man bestimmte Seiten anfordern kann.

			// sInfoText ist der Text, der z.B. in der Seitenauswahlbox angezeigt wird
			// man kann also zusätzliche Informationen angeben, am besten verwendet man hier die
			// Aussage
			// Seite 1-5 von 15, wenn in dieser Seite Datensätze 1-5 von 15 zu sehen sind

			// wenn beispielsweise immer 10 Datensätze in einem Recordset angefordert werden,
			if (lRecordCount > 0)
			{
				int lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Ceiling division: 25 rows with page size 10 give (24 / 10) + 1 = 3 pages, 20
				// rows give 2; zero rows return 0.
				return ( ( lRecordCount - 1 ) / lPageSize ) + 1;
			}
			else
				return 0;
		}

		/// <summary>
		/// Queries every open item that passes msGetClause again, without paging and without
		/// sub-rows, converts each item's totals into the view currency and sums invoiced, paid and
		/// due balance; a positive lGroupValue adds a SupplierID filter so the sums cover one
		/// supplier.
		/// </summary>
		private clsRptFooter moGetRptFooters( ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			decimal cInvoicedSum=0;
			decimal cPayedSum=0;
			string sGroupNr="";
			bool bRepresentativeAvail = Editions.gbCheckUserEditions(oClientInfo, "WWS");
			string sCurrencyView = XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", "");
			bool bCurrUnitInternal = OpenItemsHelper.fbCurrUnitInternal(oClientInfo, sParams, sCurrencyView);
			bool bGroup;
			bool bShowDetails;
			decimal cWarnSum=0;
			DateTime bookingDate=oClientInfo.oClientProperties.dtBookingDate;
			StringBuilder oSql = new StringBuilder();
			int lGroupValue = DataTypeFunctions.glCInt(vntGroupValue);

			if( lGroupValue > 0 )
				oSql.Append("SELECT tdSuppliers.SupplierNumber,");
			else
				oSql.Append("SELECT ");

			oSql.Append("oi.SumInvoiced,");
			oSql.Append("oi.SumPayed+oi.SumCashDiscount AS SumPayed,");
			oSql.Append("oi.SumInvoicedInternal,");
			oSql.Append("(oi.SumPayedInternal) AS SumPayedInternal,");
			oSql.Append("oi.CurrUnit,oi.InitialDate,oi.Period, oi.DueDate");
			oSql.Append(" FROM tdOpenItemsCredMain oi INNER JOIN tdSuppliers ON tdSuppliers.SupplierID=oi.SupplierID");
			oSql.Append(" INNER JOIN tdAddresses ON tdAddresses.AddressID=tdSuppliers.AddressID");
			oSql.Append(" LEFT JOIN tdCollectionTypes ON tdCollectionTypes.CollectionTypeID=oi.CollectionType");
			if( bRepresentativeAvail ) oSql.Append(" LEFT JOIN tdRepresentatives ON tdRepresentatives.RepresentativeID=oi.RepresentativeID");

			// und die Einschränkungen/Auswahlkriterien einfügen
			string sClause1 = msGetClause(oClientInfo, sParams);
			// The supplier filter is given with lGroupValue > 0 as its flag, the same test that
			// adds SupplierNumber to the SELECT.
			sClause1 = DataTools.gsClauseAnd(sClause1, "tdSuppliers.SupplierID=" + lGroupValue, lGroupValue > 0);

			if( sClause1.bIsNotNullOrEmpty() )
			{
				oSql.Append(" WHERE ");
				oSql.Append(sClause1);
			}


			// 02.06.2011: vorher Parameterstring erzeugen und benutzen von Programmiervariante auf Query umgestellt
			Recordset rsData = DataMethods.grsGetDBRecordsetDirect(oClientInfo, oSql.ToString());

			while(!rsData.EOF)
			{
				string showCurr = rsData.get_Item("CurrUnit").sValue;
				decimal invoiced;
				decimal paid;
				if( String.Equals(showCurr, sCurrencyView, StringComparison.CurrentCultureIgnoreCase ))
				{
					invoiced = rsData.get_Item("SumInvoiced").cValue;
					paid = rsData.get_Item("SumPayed").cValue;
				}
				else if (bCurrUnitInternal)
				{
					// The item's stored Period selects the internal currency and is passed to
					// gcCurrConvert where the other calls pass a date.
					int nPeriod = rsData.get_Item("Period").lValue;
					string currUnitInternal = Currencies.gsCurrUnitInternal (oClientInfo, nPeriod);
					invoiced = Currencies.gcCurrConvert(oClientInfo, rsData.get_Item("SumInvoicedInternal").cValue, 
						nPeriod, currUnitInternal,	0, sCurrencyView, 0, true);
					paid = Currencies.gcCurrConvert(oClientInfo, rsData.get_Item("SumPayedInternal").cValue, 
						nPeriod, currUnitInternal, 0, sCurrencyView, 0, true);
				}
				else {
					invoiced = Currencies.gcCurrConvert(oClientInfo, rsData.get_Item("SumInvoiced").cValue, 
						-1, showCurr, 0, sCurrencyView, 0, true);
					paid = Currencies.gcCurrConvert(oClientInfo, rsData.get_Item("SumPayed").cValue, -1, showCurr,
						0, sCurrencyView, 0, true);
				}
				cInvoicedSum += invoiced;
				cPayedSum += paid;
				// Due items add their balance to cWarnSum: invoiced 500, paid 100 and a DueDate on
				// or before bookingDate add 400; a DueDate reading 0 is skipped.
				if (rsData.get_Item("DueDate").sValue != "0" && bookingDate >= rsData.get_Item("DueDate").dtValue)
					cWarnSum += invoiced - paid;
				// All rows share one supplier when grouped, so the last row's SupplierNumber
				// labels the sum.
				if( lGroupValue > 0 ) sGroupNr = rsData.get_Item("SupplierNumber").sValue;
				rsData.MoveNext();
			}

			bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", "").bIsNotNullOrEmpty();
			bGroup = XmlFunctions.gsGetXMLText(sParams, "chkGroup", "").bIsNotNullOrEmpty();

			// dann das Werte-Set zusammenstellen
			clsRptFooter oFooter = new clsRptFooter();

			// Leading blank cells follow the header's leading columns under the same flags, so the
			// label falls in the column just before Wkz., and the currency and three sums under
			// Wkz., Rechnung, Zahlung and Rest.
			if(
				!bGroup
				)
			{
				// Texte zur Bestimmung des Spalteninhalts angeben
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			}
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			if( bRepresentativeAvail )
			{
				if( XmlFunctions.gsGetXMLText(sParams, "chkGroupRepresentatives", "").bIsNullOrEmpty() ) oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			}
			if(	bShowDetails )
			{
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			}

			string sSumDesc;
			// Group footers read the translated Summe plus the supplier number; the report footer
			// reads the translated Gesamtsumme.
			if( lGroupValue > 0 ) sSumDesc = Dictionary.gsTranslate(oClientInfo, "Summe") + " " + sGroupNr;
			else sSumDesc = Dictionary.gsTranslate(oClientInfo, "Gesamtsumme");
			oFooter.gAddItem(sSumDesc, PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem(XmlFunctions.gsGetXMLText(sParams, "cboCurrencyView", ""), PublicEnums.wfEnumAligns.wfEnumAlignsLeft,"");
			oFooter.gAddItem(StringFunctions.Format(cInvoicedSum,"#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem(StringFunctions.Format(cPayedSum,"#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem(StringFunctions.Format(cInvoicedSum-cPayedSum,"#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");

			if( XmlFunctions.gsGetXMLText(sParams, "chkShowOICurr", "").bIsNotNullOrEmpty() )
			{
				// Four blank cells cover the item-currency columns when they are shown.
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
				oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			}
			if(	XmlFunctions.gsGetXMLText(sParams, "chkShowMemo", "").bIsNotNullOrEmpty() ) oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			// Blank cells fill the trailing columns before the due-balance total cWarnSum, which
			// is followed by one more blank cell.
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem(StringFunctions.Format(cWarnSum,"#,##0.00"), PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");
			oFooter.gAddItem("", PublicEnums.wfEnumAligns.wfEnumAlignsRight,"");

			return oFooter;


		}
		/// <summary>
		/// Diese Methode stellt die (in der Private-Sicht) Klausel/den WHERE-Teil für den SQL-SELECT
		/// am Ende zusammen.
		/// Werte werden in gültiger Syntax und Codierung angehängt, wo nötig einschließlich der erforderlichen
		/// Anführungezeichen.
		/// </summary>
		/// <param name="oClientInfo">Die auf den verschiedenen Ebenen benötigte Klassen/Struktur</param>
		/// <param name="sParams">
		/// Der Parameter-String, der von der Desktop-Oberfläche übergeben wird. Diese Information
		/// kann extrahiert werden über die XmlFunctions-Methoden.
		/// </param>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string sClause = "";

			// Unless chkAllDivisions is set, only items of the client's current division number
			// are included.
			if( XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty() )
				sClause = "oi.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();
			string sVals;
			// Each entry maps an XML field to a condition with $1 standing for its value;
			// gsBuildClauseFromXML turns the From and To fields into a supplier number range.
			sVals = "txtSupplierFromExt:tdSuppliers.SupplierNumber>='$1';txtSupplierToExt:tdSuppliers.SupplierNumber<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sVals, sParams));

			String sSupplGrp = XmlFunctions.gsGetXMLText(sParams, "cboSupplierGroup", "");
			if( sSupplGrp.bIsNotNullOrEmpty() )
			{
				if( XmlFunctions.gsGetXMLText(sParams, "chkSupplierSubGroups", "").bIsNullOrEmpty() )
					sClause = DataTools.gsClauseAnd(sClause, "tdSuppliers.SupplierGroup=" + sSupplGrp.gs2Sql());
				else
				{
					// With subgroups, the group's SupplierGroupTree path is looked up and every
					// group whose tree starts with it matches, e.g. path P matches trees P and P7;
					// an empty path falls back to plain equality.
					String sPath = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", "SupplierGroupName=" + sSupplGrp.gs2Sql(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (sPath.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, "tdSuppliers.SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE " + (sPath + "%").gs2Sql() + ")");
					else sClause = DataTools.gsClauseAnd(sClause, "tdSuppliers.SupplierGroup=" + sSupplGrp.gs2Sql());
				}
			}


			// The representative range is applied only with the WWS edition, the same case in
			// which the queries join tdRepresentatives.
			if( Editions.gbCheckUserEditions(oClientInfo, "WWS") )
			{
				sVals = "txtRepresentativeFromExt:tdRepresentatives.RepresentativeNumber>='$1';txtRepresentativeToExt:tdRepresentatives.RepresentativeNumber<='$1'";
				sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sVals, sParams));
			}

			sVals = "txtOpenItemFrom:oi.OpenItemNr>='$1';txtOpenItemTo:oi.OpenItemNr<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sVals, sParams));

			string sDate = XmlFunctions.gsGetXMLText(sParams, "txtInitialDateFrom", "");
			// Each date bound is paired with IsDate of its text as the flag to gsClauseAnd, the
			// same flag pattern used for the supplier filter in moGetRptFooters.
			sClause = DataTools.gsClauseAnd(sClause, "InitialDate>=" + DataTools.gsDate2Sql((object)sDate), DataTypeFunctions.IsDate(sDate));
			sDate = XmlFunctions.gsGetXMLText(sParams, "txtInitialDateTo", "");
			sClause = DataTools.gsClauseAnd(sClause, "InitialDate<=" + DataTools.gsDate2Sql((object)sDate), DataTypeFunctions.IsDate(sDate));

			sDate = XmlFunctions.gsGetXMLText(sParams, "txtDueDateFrom", "");
			sClause = DataTools.gsClauseAnd(sClause, "DueDate>=" + DataTools.gsDate2Sql((object)sDate), DataTypeFunctions.IsDate(sDate));
			sDate = XmlFunctions.gsGetXMLText(sParams, "txtDueDateTo", "");
			sClause = DataTools.gsClauseAnd(sClause, "DueDate<=" + DataTools.gsDate2Sql((object)sDate), DataTypeFunctions.IsDate(sDate));


			sDate = XmlFunctions.gsGetXMLText(sParams, "cboCollectionType", ""); //NumRange Mapping auf XML ist [1..1]
			// CollectionType and currency filters are paired with a flag that is true only for a
			// non-empty selection.
			sClause = DataTools.gsClauseAnd(sClause, "CollectionType=" + sDate.gs2Sql(), sDate.bIsNotNullOrEmpty());

			string currSelect = XmlFunctions.gsGetXMLText(sParams, "cboCurrency", "");
			sClause = DataTools.gsClauseAnd(sClause, "oi.CurrUnit=" + currSelect.gs2Sql(), currSelect.bIsNotNullOrEmpty());

			// Completed  Schalter ( Alle, nur Erledigte, nur offene) 
			switch( XmlFunctions.gsGetXMLText(sParams, "cboCompleted", "") )
			{
				// Done means the Completed flag is set or the balance is exactly 0; any value
				// other than 1 or 2 adds no condition.
				case "1":
					// nur erledigte using SumToPay = 0
					sClause = DataTools.gsClauseAnd(sClause, "(oi.Completed<>0 OR (oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount)=0)");
					break;

				case "2":
					// nur nicht erledigte using SumToPay <> 0
					sClause = DataTools.gsClauseAnd(sClause, "oi.Completed=0");
					// Open means both not flagged as completed and a non-zero balance, the reverse
					// of case 1.
					sClause = DataTools.gsClauseAnd(sClause, "(oi.SumInvoiced-oi.SumPayed-oi.SumCashDiscount)<>0");
					break;
			}

			// en- / disabled für Ein - oder Ausgabe 
			switch( XmlFunctions.gsGetXMLText(sParams, "cboWaitState", "") )
			{
				case "1":
					// nur Gemerkte
					sClause = DataTools.gsClauseAnd(sClause, "WaitState<>0");
					break;

				case "2":
					// nur nicht gemerkte
					sClause = DataTools.gsClauseAnd(sClause, "WaitState=0");
					break;
			}

			// PaymentBlocked
			switch( XmlFunctions.gsGetXMLText(sParams, "cboPaymentLocked", "") )
			{
				case "1":
					// nur Gesperrte
					sClause = DataTools.gsClauseAnd(sClause, "oi.PaymentBlocked<>0");
					break;

				// NULL in PaymentBlocked counts as not blocked here.
				case "2":
					// keine Gesperrten
					sClause = DataTools.gsClauseAnd(sClause, "(oi.PaymentBlocked=0 OR oi.PaymentBlocked IS NULL)");
					break;
			}

			//02.02.11: Zuordnung von Stammdatenattributen über den Querybuilder
			sClause = DataTools.gsClauseAnd(sClause,XmlFunctions.gsGetXMLText(sParams,"AttributeClause",""));
			sClause = DataTools.gsClauseAnd(sClause,XmlFunctions.gsGetXMLText(sParams,"FilterClause",""));

			// Supplier permission rules add their own condition when the permission clause is
			// non-empty.
			string entityClause = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Suppliers", "");
			if (entityClause.bIsNotNullOrEmpty()) sClause = DataTools.gsClauseAnd(sClause, entityClause);

			//19.01.12: Einbindung des AfterEvents "ReportClause" des Offene Posten-Listens
			DynamicObject doReport = new DynamicObject();
			doReport.set_Prop("Params", sParams);
			doReport.set_Prop("Clause", sClause);
			String Name = XmlFunctions.gsGetXMLText(sParams, "Report", "");
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "ReportClause", Name, "", (object)doReport);
			// Event handlers registered for ReportClause get the parameters and the clause so far;
			// the value read back from the Clause property becomes the final clause.
			sClause = doReport.get_sProp("Clause", "");

			return (sClause);
		}
	}
}
