/*
 * Produces a VAT declaration report for one saved declaration list, selected by txtListID. It
 * reads the list row for the caption and the list's positions for the body. Body and page count
 * share msGetTables and msGetClause, so paging counts exactly the rows that are listed. Each
 * position's amount is shown either in the base-amount column or in the tax column, depending on
 * its tax flag. No footer or group footer is produced.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using PublicEnums = dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using DataEnums = dorrador.Sys.Data.PublicEnums;
using MainEnums = dorrador.Sys.Main.PublicEnums;

namespace dorrador.TalsaLor.Reporting.Accounting
{
	/// <summary>
	/// Umsatzsteuervoranmeldung
	/// </summary>
	public class VATDeclaration : IRptInterface
	{
		#region Public Methods

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			// If no list row matches, the year, quarter, month and division all stay 0, giving a
			// caption with year 0 and "all divisions".
			int lListID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtListID",""));

			Recordset rsList = DataMethods.grsGetDBRecordset(
				oClientInfo,
				"*",
				"tdVATDeclarationList",
				"ListID=" + lListID.ToString(),
				"",
				"",
				DataEnums.wfEnumDataSources.wfDataSourceClient);

			int lListYear=0;
			int lListQuarter=0;
			int lListMonth=0;
			int lDivisionNr=0;
			
			if (!rsList.EOF)
			{
				lListYear=rsList["ListYear"].lValue;
				lListQuarter=rsList["ListQuarter"].lValue;
				lListMonth=rsList["ListMonth"].lValue;
				lDivisionNr=rsList["DivisionNr"].lValue;
			}

			// Caption line 1
			string sCaption = Dictionary.gsTranslate(oClientInfo, "Umsatzsteuervoranmeldung");

			// Period
			if (lListQuarter==0) 
				sCaption = sCaption + "<br>" + Period.gsGetMonthDesc(oClientInfo, false, lListMonth);
			else
				sCaption = sCaption + "<br>" + lListQuarter.ToString() + ". " + Dictionary.gsTranslate(oClientInfo,"Quartal");
        
			sCaption = sCaption + " " + lListYear.ToString();

			// Division
			if (lDivisionNr==0) sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "Alle Betriebsstätten");
			else sCaption = sCaption + "<br>" + Dictionary.gsTranslate(oClientInfo, "Betriebsstätte") + " " + lDivisionNr.ToString();			

			return sCaption;
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}

		public clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
			clsRptHeader oHeader = new clsRptHeader();
			oHeader.gAddItem("60", "Pos.");
			oHeader.gAddItem("*", "Bezeichnung");
			oHeader.gAddItem("80", "Betrag", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			oHeader.gAddItem("80", "Steuer", PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)PublicEnums.wfEnumHeaderDataType.wfHeaderTypeNumber);
			
			oHeader.gbTranslateDescriptions(oClientInfo, "", "*");

			return oHeader;
		}

		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			// Berechtigung auf Division im Sachkonto wird nicht benötigt

			string sFields = "VATPosNr, PosText, Amount, Amount AS AmountTax, IsTaxPos AS HiddenTaxPos";
			string sTables = this.msGetTables(oClientInfo);
			// Within the same PosIndex, rows with IsTaxPos true are ordered before the others
			// because of DESC.
			string sOrder = "PosIndex, IsTaxPos DESC";
			string sClause = this.msGetClause(oClientInfo, sParams);
			int lPageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);

			Recordset rsReport = DataMethods.grsGetDBRecordsetPage(
				oClientInfo,
				lPage, 
				lPageSize,
				sFields,
				sTables,
				sClause, 
				"",
				sOrder,
				DataEnums.wfEnumDataSources.wfDataSourceClient);

			while (!rsReport.EOF)
			{
				// Tax rows clear the base-amount column, and all other rows clear the tax column.
				// This way each amount appears under exactly one header column.
				if (rsReport["HiddenTaxPos"].bValue) 
					rsReport["Amount"].Value= null;
				else
					rsReport["AmountTax"].Value= null;

				rsReport.MoveNext();
			}
			
			return rsReport;
		}
			
		public clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lPageSize = Settings.glGetPageSize(oClientInfo, MainEnums.wfEnumPageSize.wfPageSizeReporting);
			int lRecordCount;
			string sTables = this.msGetTables(oClientInfo);
			string sClause = this.msGetClause(oClientInfo, sParams);
			lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*",
				DataEnums.wfEnumDataSources.wfDataSourceClient);
			
			if (lRecordCount> 0)
				return ((lRecordCount-1) / lPageSize)+1 ;
			else
				return 0;
		}
		
		public clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, Object vntGroupValue)
		{
			return null;
		}
		#endregion

		#region Private Methods

		private string msGetTables(ClientInfo oClientInfo)
		{
			// The LEFT JOIN keeps list positions that have no matching position definition. Their
			// PosText is then empty.
			return "tdVATDeclarationListPos lp " +
				"LEFT JOIN tdVATDeclarationPos p ON lp.VATPosNr = p.PosNr ";
		}
		
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			// ListID is not prefixed with a table alias, so it must stay unambiguous across the
			// two joined tables.
			string sClause="ListID=" + DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "txtListID","")).ToString();

			return sClause;
		}
		
		#endregion
	}
}
