/*
 * Serves a paged report of sales orders still in progress, with a translated caption, a fixed
 * column header, one page of order rows and a page count. Both grsGetRptBody and glGetRptPageCount
 * query the same three-table join with the filter from msGetClause, so the page count agrees with
 * the rows that are paged. msGetClause builds that filter from the XML parameters, the client's
 * division and the entity permissions. Footers and info strings are left empty.
 */
using dorrador.TalsaLor;
using dorrador.TalsaLor.Reporting;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;

namespace dorrador.TalsaLor.Reporting.SalesOrders
{
	public class SalesOrdersInterim : TalsaLor.Reporting.wfIRptInterface.IRptInterface
	{
		public string gsGetRptCaption(Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			// The German caption is used as the dictionary key and translated for the client.
			string argsTranslate = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Verkaufsbelege in Bearbeitung");
			return argsTranslate;
		}


		public string gsGetRptInfoString(Sys.Data.ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			return "";
		}


		public TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			TalsaLor.Reporting.wfIRptInterface.clsRptHeader argRptHeader = new TalsaLor.Reporting.wfIRptInterface.clsRptHeader();
			argRptHeader.gAddItem("60", "Datum");
			argRptHeader.gAddItem("90", "Belegnummer");
			argRptHeader.gAddItem("100", "Belegart");
			argRptHeader.gAddItem("80", "Kundennummer");
			argRptHeader.gAddItem("*", "Kurzbezeichnung");
			argRptHeader.gAddItem("100", "Bearbeiter");
			argRptHeader.gAddItem("60", "Status", 0, "", 2);
			argRptHeader.gAddItem("60", "Zustand");
			argRptHeader.gAddItem("100", "Wunschtermin", 0, "", 512);
			argRptHeader.gAddItem("60", "Bruttobetrag", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			argRptHeader.gAddItem("30", "Wkz");
			argRptHeader.gAddItem("50", "Belegherkunft", 0, "", 512);
			// Descriptions are translated once, after every column has been added.
			argRptHeader.gbTranslateDescriptions(oClientInfo);
			return argRptHeader;
		}


		public Sys.Data.Recordset grsGetRptBody(Sys.Data.ClientInfo oClientInfo, string sParams, int lPage)
		{
			Sys.Data.Recordset rsOrders;
			Sys.Data.Recordset rsOrdersCopy;

			int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, (Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));
			// Apart from the added OrderID alias, the columns follow the header's order. UserName
			// is cast to NVARCHAR(50) before the loop below overwrites each value with the user
			// description. The CASE gives the translated "neu" for OrderState 0 and "geändert" for
			// 2. Any other state, which the financial branch of the filter can let through, yields
			// NULL.
			string sSelection = " BookingDate, OrderID AS EntitySalesOrders, OrderNumber, TypeDesc, CustomerNumber, Matchcode, " + " CONVERT(NVARCHAR(50),UserName) AS UserName, " + " tdSalesOrderStates.StateDesc, " + " CASE OrderState WHEN 0 THEN " + Sys.Data.DataTools.gsStr2Sql(Sys.Main.Dictionary.gsTranslate(oClientInfo, "neu")) + "                 WHEN 2 THEN " + Sys.Data.DataTools.gsStr2Sql(Sys.Main.Dictionary.gsTranslate(oClientInfo, "geändert")) + " END, DeliveryRequestDate, OrderSumGross, CurrUnit, OrderSource ";
			string sSource = " tdSalesOrders " + " INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType" + " LEFT JOIN tdSalesOrderStates " + " ON tdSalesOrders.ManualOrderState=tdSalesOrderStates.StateID";
			// The sort order comes from the cboOrder parameter.
			rsOrders = Sys.Data.DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sSelection, sSource, msGetClause(oClientInfo, sParams), "", Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrder"), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// For lPage -1, the rows are worked on in a copy of the fetched recordset.
			if(lPage == -1)
			{
				rsOrdersCopy = Sys.Data.DataTools.grsCopyRecordset(rsOrders);
				rsOrders = null;
				rsOrders = rsOrdersCopy;
			}

			// Each row's user name is replaced by that user's description. The cursor is then
			// rewound so the caller reads from the first row.
			while(!rsOrders.EOF)
			{
				rsOrders.get_Fields("UserName").Value = Sys.Main.User.gsGetUserDesc(oClientInfo, rsOrders.get_Fields("UserName").sValue);
				rsOrders.MoveNext();
			}
			rsOrders.MoveFirst();
			return rsOrders;
		}


		public TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptFooter(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}


		public int glGetRptPageCount(Sys.Data.ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lPageSize = Sys.Main.Settings.glGetPageSize(oClientInfo, (Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting));
			int lCount;
			string sSource = " tdSalesOrders " + " INNER JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType=tdSalesOrderTypes.OrderType" + " LEFT JOIN tdSalesOrderStates " + " ON tdSalesOrders.ManualOrderState=tdSalesOrderStates.StateID";
			// The count uses the same source and filter as grsGetRptBody.
			lCount = Sys.Data.DataMethods.glGetDBCount(oClientInfo, sSource, msGetClause(oClientInfo, sParams), "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if(lCount > 0)
			{
				// This is a ceiling division. For example, 45 rows with a page size of 20 gives
				// 44/20+1 = 3 pages, and exactly 40 rows gives 39/20+1 = 2 pages.
				return (lCount - 1) / lPageSize + 1;
			}
			else
			{
				return 0;
			}

		}


		public TalsaLor.Reporting.wfIRptInterface.clsRptFooter goGetRptGroupFooter(Sys.Data.ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}


		private string msGetClause(Sys.Data.ClientInfo oClientInfo, string sParams)
		{
			string sDateFrom, sDateTo;
			string sClause = "";
			string sOrderTypeID;
			string sXMLSelectionBldr;
			string sStateIDs = "";

			// The IDs of states with TransferAccounting=0 are collected into a comma-separated
			// list.
			Sys.Data.Recordset rsOrderStates = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "StateID",
				"tdSalesOrderStates", "TransferAccounting=0", "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			while(!rsOrderStates.EOF)
			{
				if(sStateIDs.bIsNotNullOrEmpty()) sStateIDs += ",";
				sStateIDs += rsOrderStates.get_Fields("StateID").sValue;
				rsOrderStates.MoveNext();
			}
			rsOrderStates.Close();
			// The base condition is OrderState 0 or 2, or a financial order whose manual state is
			// in that list. For IDs 4 and 7 it reads "(OrderState=0 OR OrderState=2  OR
			// (Fincancials<>0 AND ManualOrderState IN (4,7)) )". With no such states, the OR
			// branch is omitted.
			sClause = "(OrderState=0 OR OrderState=2 ";
			if(sStateIDs.bIsNotNullOrEmpty()) sClause += " OR (Fincancials<>0 AND ManualOrderState IN (" + sStateIDs + ")) ";
			sClause += ")";

			sDateFrom = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateFrom");
			sDateTo = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtDateTo");
			// Each date bound is added only if its text parses as a date, and both bounds are
			// inclusive.
			if(Sys.Tools.DataTypeFunctions.gbDate(sDateFrom))
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "BookingDate>=" + Sys.Data.DataTools.gsDate2Sql(sDateFrom));

			if(Sys.Tools.DataTypeFunctions.gbDate(sDateTo))
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "BookingDate<=" + Sys.Data.DataTools.gsDate2Sql(sDateTo));


			// Rows are restricted to the client's division unless chkAllDivisions has a value.
			if(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions").bIsNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
			sOrderTypeID = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboOrderType");
			// A chosen order type takes precedence, so chkOnlyFinancialOrders applies only when no
			// type is selected.
			if(sOrderTypeID.bIsNotNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdSalesOrders.OrderType=" + Sys.Tools.DataTypeFunctions.glCInt(sOrderTypeID));
			else if(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOnlyFinancialOrders").bIsNotNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "Fincancials<>0");
			// sOrderTypeID is reused here to hold the selected user name.
			sOrderTypeID = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboUserName");
			if(sOrderTypeID.bIsNotNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "UserName=" + Sys.Data.DataTools.gsStr2Sql(sOrderTypeID));

			// Rules are separated by semicolons. Each pairs a parameter name with a condition
			// template in which $1 stands for that parameter's value.
			sXMLSelectionBldr = "txtCustomerFromExt:CustomerNumber>='$1';" +
						  "txtCustomerToExt:CustomerNumber<='$1';" +
						  "txtMatchcodeFrom:Matchcode>='$1';" +
						  "txtMatchcodeTo:Matchcode<='$1'";
			sClause = Sys.Data.DataTools.gsClauseAnd(sClause, Sys.Xml.XmlFunctions.gsBuildClauseFromXML(sXMLSelectionBldr, sParams));

			string sSource = Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "txtOrderSource");
			if(sSource.bIsNotNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "tdSalesOrders.OrderSource=" + sSource.gs2Sql());


			// When set, this drops orders in state 1 or 3 whose manual state has
			// TransferAccounting=0. Orders without a manual state stay, because the LEFT JOIN
			// gives NULL.
			if(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkDontShowLockedOrders").bIsNotNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, "(tdSalesOrderStates.TransferAccounting IS NULL OR tdSalesOrderStates.TransferAccounting <> 0 OR tdSalesOrders.OrderState NOT IN (1,3))");
				

			//** Zugriffsrechte
			string sPermissionClause = Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "SalesOrders", "");
			// The permission clause is ANDed last, and only when it is non-empty.
			if(sPermissionClause.bIsNotNullOrEmpty())
				sClause = Sys.Data.DataTools.gsClauseAnd(sClause, sPermissionClause);

			return sClause;
		}
	}
}
