/*
 * Produces a status overview of sales orders. For each order it lists number, date, division,
 * manual state, processing state, accounting transfer status, transfer date, error message, batch
 * and amounts. Body and page count both build their query from msGetTables and msGetClause, so the
 * paging matches the rows. There is no footer or group footer. State labels are translated while
 * the SQL is being built and are embedded in CASE expressions.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	public class OrderStates : IRptInterface
	{
		#region IRptInterface Members

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			string retVal = Dictionary.gsTranslate(oClientInfo, "Statusübersicht Verkaufsbelege");

			return retVal;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oRptHd = new clsRptHeader();

			// The 17 columns line up in order with the body fields after EntitySalesOrders. Status
			// takes StateDesc, Zustand takes the OrderState CASE, and Übergabestatus takes the
			// TransferStatus CASE.
			oRptHd.gAddItem("90", "Belegnummer", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("60", "Belegdatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			oRptHd.goAddItem("40", "BS", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.goAddItem("100", "Betriebsstätte", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);

			oRptHd.gAddItem("60", "Status", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintAlways);
			oRptHd.gAddItem("60", "Zustand", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("60", "Übergabestatus", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("60", "Übergabedatum", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHd.gAddItem("*", "Meldung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft);

			oRptHd.gAddItem("250", "Übergabestapel", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("250", "Kurzbezeichnung", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("250", "Betreff", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);

			oRptHd.gAddItem("60", "Bruttobetrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("60", "Nettobetrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("60", "Mwst.", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("60", "Belegsumme", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);
			oRptHd.gAddItem("60", "Wkz", PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (long)PublicEnums.wfEnumReportPrintOptions.wfRptPrintExportOnly);

			oRptHd.gbTranslateDescriptions(oClientInfo); //Spaltenbeschriftungen übersetzen

			return oRptHd;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			Recordset retVal;

			int lPageSize;
			string sTables;
			string sFields;
			string sClause;
			Recordset oRst;

			lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

			sFields = " po.OrderID AS EntitySalesOrders, po.OrderNumber, po.BookingDate, d.DivisionID, d.DivisionDesc, ";
			sFields = sFields + " pos.StateDesc, ";
			// OrderState values 0 to 3 get translated labels, and any other value shows an empty
			// text.
			sFields = sFields + " CASE po.OrderState WHEN 0 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "neu"));
			sFields = sFields + "                    WHEN 1 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "verarbeitet"));
			sFields = sFields + "                    WHEN 2 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "geändert"));
			sFields = sFields + "                    WHEN 3 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "gedruckt"));
			sFields = sFields + "                    ELSE ''  END, ";
			// TransferStatus values 0 to 2 get labels. Everything else falls to "offen", including
			// NULL when an order has no transfer row under the LEFT JOIN.
			sFields = sFields + "  CASE ta.TransferStatus WHEN 0 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "bereit"));
			sFields = sFields + "                    WHEN 1 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "verarbeitet"));
			sFields = sFields + "                    WHEN 2 THEN " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "fehlerhaft"));
			sFields = sFields + "                    ELSE " + DataTools.gsStr2Sql(Dictionary.gsTranslate(oClientInfo, "offen"));
			sFields = sFields + " END,  ";
			sFields = sFields + "  tabi.TransferDate, tabi.ErrorMessage, tab.BatchDesc, ";
			// Gross minus TaxSum fills Nettobetrag. OrderSum is selected separately for
			// Belegsumme.
			sFields = sFields + " po.Matchcode, po.ReferenceText, po.OrderSumGross, po.OrderSumGross - po.TaxSum, po.TaxSum, po.OrderSum, po.CurrUnit";

			sTables = msGetTables(oClientInfo, sParams);
			sClause = msGetClause(oClientInfo, sParams);


			// Pages are cut from rows sorted by order number and read from the client data source.
			oRst = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, "", "po.OrderNumber", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);



			retVal = oRst;

			return retVal;
		}

		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lPageSize;
			string sTables;
			string sClause;
			int retVal;
			int lRecords;


			lPageSize = Settings.glGetPageSize(oClientInfo, dorrador.Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);


			sTables = msGetTables(oClientInfo, sParams);
			sClause = msGetClause(oClientInfo, sParams);
			// Counts with the same tables and clause as the body, then rounds up. For example, 51
			// rows at page size 50 give 2 pages.
			lRecords = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (lRecords > 0)
				retVal = (lRecords - 1) / lPageSize + 1;
			else
				retVal = 0;

			return retVal;
		}

		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}
		#endregion

		#region private "

		private string msGetTables(ClientInfo oClientInfo, string sParams)
		{
			// Transfer rows attach only when ItemType is 1. Batch items must match both TransferID
			// and TransferStatus, and batches are reached through those items. An order with
			// several matching transfer or batch item rows appears once per match.
			string retVal = " tdSalesOrders po " +
							" INNER JOIN tdSalesOrderTypes pot ON po.OrderType=pot.OrderType" +
							" LEFT JOIN " +
							" (tdTransferAccounting ta LEFT JOIN tdTransferAccountingBatchItems tabi " +
							" ON ta.TransferID=tabi.TransferID AND ta.TransferStatus=tabi.Transferstatus) " +
							" ON po.OrderID=ta.ItemID AND ta.ItemType=1" +
							" LEFT JOIN tdSalesOrderStates pos ON po.ManualOrderState=pos.StateID " +
							" LEFT JOIN tdDivisions d ON po.DivisionNr = d.DivisionID " +
							" LEFT JOIN tdTransferAccountingBatches tab ON tabi.BatchID=tab.BatchID ";
			return retVal;
		}
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			string retVal = "";

			string sClause;
			string sSql;
			string sDFrom;
			string sDTo;

			// This condition is present on every query, whatever the parameters are.
			retVal = retVal.gsClauseAnd("Fincancials<>0");


			// Order number bounds are quoted, so they are compared as text.
			sSql = "txtOrderNumberFromExt:OrderNumber>='$1';txtOrderNumberToExt:OrderNumber<='$1';";
			retVal = retVal.gsClauseAnd(XmlFunctions.gsBuildClauseFromXML(sSql, sParams));

			sDFrom = XmlFunctions.gsGetXMLText(sParams, "txtDateFrom", "");
			sDTo = XmlFunctions.gsGetXMLText(sParams, "txtDateTo", "");
			if (DataTypeFunctions.gbDate(sDFrom)) retVal = retVal.gsClauseAnd("BookingDate>=" + DataTools.gsDate2Sql(sDFrom));
			if (DataTypeFunctions.gbDate(sDTo)) retVal = retVal.gsClauseAnd("BookingDate<=" + DataTools.gsDate2Sql(sDTo));

			sClause = XmlFunctions.gsGetXMLText(sParams, "cboOrderState", "");
			// "-1" skips the OrderState filter. Any other value, including an empty one, goes
			// through glCInt and is compared as a number.
			if (sClause != "-1") retVal = retVal.gsClauseAnd("OrderState=" + DataTypeFunctions.glCInt(sClause).ToString());

			sClause = XmlFunctions.gsGetXMLText(sParams, "cboManualOrderState", "");
			if (sClause.bIsNotNullOrEmpty()) retVal = retVal.gsClauseAnd("ManualOrderState=" + DataTypeFunctions.glCInt(sClause).ToString());

			sClause = XmlFunctions.gsGetXMLText(sParams, "cboAccountingState", "");
			// "-1" skips this filter, and "-2" keeps only orders without a transfer row. Any other
			// value is compared numerically with TransferStatus.
			if (sClause != "-1")
			{
				if (sClause == "-2")
					retVal = retVal.gsClauseAnd("ta.TransferStatus IS NULL");
				else
					retVal = retVal.gsClauseAnd("ta.TransferStatus=" + DataTypeFunctions.glCInt(sClause).ToString());
			}

			//Betriebsstaette
			if (XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions", "").bIsNullOrEmpty())
				retVal = retVal.gsClauseAnd("po.DivisionNr=" + (oClientInfo.oClientProperties.lDivisionNr));


			return retVal;
		}

		#endregion

	}
}
