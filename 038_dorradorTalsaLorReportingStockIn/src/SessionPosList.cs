/*
 * Builds a paged report of stock session positions, one row per grouped position, product, variant
 * and warehouse, from the stock session, journal, product and warehouse tables. msGetClause turns
 * the XML parameters into a shared WHERE clause. glGetRptPageCount and grsGetRptBody both use that
 * clause over matching joins, so the page count and the pages agree. goGetRptHeader defines the
 * columns, and gsGetRptInfoString writes the per-session group line used when session info is not
 * hidden. Each stage raises an after-event that can rewrite the header, the query parts or the
 * clause before they are used.
 */
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Text;
using static dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Data.DataMethods;
using static dorrador.Sys.Data.DataTools;
using static dorrador.Sys.Data.Extensions;
using static dorrador.Sys.Main.PublicEnums;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Main.Entities;
using static dorrador.Sys.Main.Settings;
using static dorrador.Sys.Main.SysEvents;
using static dorrador.Sys.Main.User;
using static dorrador.Sys.Permissions.Editions;
using static dorrador.Sys.Permissions.EntityPermissions;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Xml.XmlFunctions;

namespace dorrador.TalsaLor.Reporting.StockInfo
{

	
/// <summary>
/// Implements IRptInterface. The host calls the header, page count, body and info string methods
/// with the same sParams XML.
/// </summary>
public class SessionPosList : IRptInterface
	{
	/// <summary>
	/// Returns the translated report title.
	/// </summary>
	public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
		string functionReturnValue = null;

	functionReturnValue = gsTranslate(oClientInfo, "Lagerbuchungsprotokoll");
		functionReturnValue = gsTranslate(oClientInfo, functionReturnValue);

		
		return functionReturnValue;
		}

	/// <summary>
	/// Only the group-header request is answered. Every other nInfoString value yields an empty
	/// string.
	/// </summary>
	public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfEnumRptInfoStrings nInfoString)
		{
		string functionReturnValue = null;
		Recordset oRS = null;

	functionReturnValue = "";

		switch( nInfoString )
			{
			
			case wfEnumRptInfoStrings.wfRptInfoGroupHeader:

	// RptGroupValue carries the SessionID that grsGetRptBody emits as RptGroupValue when session
	// info is not hidden. The LEFT JOIN to tdInventory supplies an optional memo.
	oRS = grsGetDBRecordset(oClientInfo, "s.SessionDesc,s.MovementDate,s.Username,i.Memo" ,"tdStockSessions s  LEFT JOIN tdInventory i ON s.SessionID=i.StockSessionID" ,"s.SessionID="+glCInt(gsGetXMLText(sParams, "RptGroupValue"))+"","" );

		if( !oRS.EOF )
			{
			
			// Labels are translated together so they match the user's language before being joined
			// into one line.
			string[] asTrans = new string[] {"Sitzungsname", "Bewegungsdatum", "Benutzer"};
			gbTranslateArray(oClientInfo,ref asTrans);

	// Produces text such as "Label: desc; Label: date; Label: user", with the username resolved to
	// a display name.
	functionReturnValue = asTrans[0]+": "+oRS["SessionDesc"].sValue+"; "+asTrans[1]+": "+oRS["MovementDate"].sValue+"; "+asTrans[2]+": "+gsGetUserDesc(oClientInfo, oRS["UserName"].sValue);
			if (bIsNotNullOrEmpty(oRS["Memo"].sValue))
			  {
			  functionReturnValue = functionReturnValue + "<br>" + oRS["Memo"].sValue;
			  }
			oRS = null;
			// The $EntityStockSessions$ prefix is added after the text is built, so it leads the
			// whole string, memo included.
			functionReturnValue = "$EntityStockSessions$" + functionReturnValue;
			}
		
		break;
		
		
		}
		
		return functionReturnValue;
		}

	/// <summary>
	/// Column set depends on the same switches the body uses: chkHideSessionInfo, the WWS edition
	/// and cboShowIdents. Changing a column here without the matching body field shifts the layout.
	/// </summary>
	public wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
		wfIRptInterface.clsRptHeader functionReturnValue = null;

	functionReturnValue = new wfIRptInterface.clsRptHeader();
		// A user with the WWS edition gets the variant column, just as the body then selects
		// VariantDesc.
		bool bEditionsFull = gbCheckUserEditions(oClientInfo, "WWS");

		bool bHideSessionInfo = gbCBool(gsGetXMLText(sParams, "chkHideSessionInfo"));
		int lShowIdents = glCInt(gsGetXMLText(sParams, "cboShowIdents"));

		// With session info hidden there is no grouping, so the session is shown as its own column
		// instead of a group header.
		if( bHideSessionInfo )
			{
			
			functionReturnValue.gAddItem("250","Sitzung",wfEnumAligns.wfEnumAlignsLeft,"",(int)(wfEnumHeaderFlags.wfHfBreaking));
			}
		
		functionReturnValue.gAddItem("50","Bew.Art.",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		functionReturnValue.gAddItem("50","Bew.Dat.",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		functionReturnValue.gAddItem("120","Benutzer",wfEnumAligns.wfEnumAlignsLeft,"",(int)(wfEnumHeaderFlags.wfHfBreaking));
		functionReturnValue.gAddItem("50","Artikelnummer",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		functionReturnValue.gAddItem("50","HSt.-Nr",wfEnumAligns.wfEnumAlignsLeft,"",(int)(wfEnumHeaderFlags.wfHfBreaking));
		functionReturnValue.gAddItem("*","Kurzbezeichnung",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		if( bEditionsFull )
			{
			
			functionReturnValue.gAddItem("120","Variante",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
			}
		
		// Only value 2 gives the serial numbers their own column. The body puts them into
		// Matchcode for -1 instead.
		if( lShowIdents == 2 )
			{
			
			functionReturnValue.gAddItem("250","Seriennummern",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
			}
		
		functionReturnValue.gAddItem("70","Quelllager",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		functionReturnValue.gAddItem("70","Ziellager",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		functionReturnValue.gAddItem("50","Menge",wfEnumAligns.wfEnumAlignsRight,"",(int)(0));
		functionReturnValue.gAddItem("50","ME",wfEnumAligns.wfEnumAlignsLeft,"",(int)(0));
		functionReturnValue.gAddItem("50","Preis",wfEnumAligns.wfEnumAlignsRight,"",(int)(0));
		functionReturnValue.gAddItem("25","Stat.",wfEnumAligns.wfEnumAlignsCenter,"",(int)(0));

        functionReturnValue.gAddItem("150", "Referenz", wfEnumAligns.wfEnumAlignsLeft, "Reference", (int)wfEnumHeaderFlags.wfHfBreaking);

        // Added with the invisible flag, so the InternalProductValue column exists in the header
        // but is hidden.
        wfIRptInterface.clsRptHeaderItem _With22 = functionReturnValue.goAddItem("90", "vorh. Int.Wert", wfEnumAligns.wfEnumAlignsRight, "", (int)wfEnumHeaderFlags.wfHfBreaking + (int)wfEnumHeaderFlags.wfHfInvisible);

		
        functionReturnValue.goAddItem("90", "Kalkulatorischer EK 2", wfEnumAligns.wfEnumAlignsRight, "CalcPurchasePrice2", (int)(wfEnumHeaderFlags.wfHfBreaking));
		
		// Handlers of GetReportHeader receive the params and the live header object and can add or
		// change items before translation.
		DynamicObject oRptParams = new DynamicObject();
		oRptParams["Params"] = sParams;
		oRptParams["Header"] = functionReturnValue;
		string sReport = gsGetXMLText(sParams, "Report");
		gbRaiseAfterEventObject(oClientInfo, "GetReportHeader", sReport, "", oRptParams);
		
	// Translation runs last so that items added by event handlers are translated too.
	functionReturnValue.gbTranslateDescriptions(oClientInfo, "", "*");
		
		return functionReturnValue;
		}

	/// <summary>
	/// Fetches one page, lPage, and then rewrites each row in place: unit conversion of quantity
	/// and prices, blanking of repeated position data, state icon, warehouse display rules and
	/// optional serial numbers. The edited copy of the page is returned.
	/// </summary>
	public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
	Recordset functionReturnValue = null;
		Recordset oRS = null;
		Recordset oRS2 = null;
		decimal cQuantity;
		decimal cQState = 0m, cCalcPurchasePrice2;
		decimal cCalcQuantity = 0m;
		decimal cPrice = 0m;
		string sCalcUnit = "";
		string sLastPosDesc;
		string sLastProductDesc;
		string sState;
		string sVariantDesc="";
		string sUnitType;
		string sFrom;
		int lCalcQuantityDecimals;
		int lPageSize;
		int lPosNr=0, lLastPosNr;
		int lShowIdents;
		bool bEditionsFull;
		bool bHideSessionInfo;
		string sFields, sClause, sLastOrderBy;

		sLastPosDesc = "";
		sLastProductDesc = "";
		lLastPosNr = 0;
		lPageSize = glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);


        // Reads whether the user shows the "Kalkulatorischer EK 2" column. When it is off, the
        // per-row purchase price lookup is skipped.
        bool bShowInventoryAddState = ReportingTools.gbSettingShowCol(oClientInfo, "SessionPosList", "Kalkulatorischer EK 2");
		
		sUnitType = gsGetXMLText(sParams, "cboUnitType");
		lShowIdents = glCInt(gsGetXMLText(sParams, "cboShowIdents"));
		bEditionsFull = gbCheckUserEditions(oClientInfo, "WWS");
		bHideSessionInfo = gbCBool(gsGetXMLText(sParams, "chkHideSessionInfo"));
		
		StringBuilder sbFields = new StringBuilder();
		// Hidden session info selects the session as a linked column. Otherwise SessionID is
		// aliased RptGroupValue, which drives the grouping and gsGetRptInfoString.
		if( bHideSessionInfo )
			{
			
			sbFields.Append("s.SessionID AS EntityStockSessions, s.SessionDesc, ");
			}
		else
			{
			
			sbFields.Append("s.SessionID AS RptGroupValue,");
			}

        // The HIDDEN-prefixed fields below feed the row processing loop and are read back from the
        // recordset by those aliases. The placeholder columns ('' AS CalcQuantity, State,
        // CalcPurchasePrice2, Identgroups) exist only to be filled in the loop.
        sbFields.Append("sp.PosID AS EntityMovementProof,");
        sbFields.Append("mt.MovementName,");
		sbFields.Append("sp.MovementDate,du.UserName,");
		sbFields.Append("p.ProductID AS EntityProducts,");
		sbFields.Append("CAST(p.ProductNumber AS NVARCHAR(50)) AS ProductNumber,");
		sbFields.Append("CAST(p.ManufacturerNumber AS NVARCHAR(50)) AS ManufacturerNumber,");
		sbFields.Append("CAST(p.Matchcode AS NVARCHAR(255)) AS Matchcode,");
		if( bEditionsFull )
			{
			
			sbFields.Append("CAST(pv.VariantDesc AS NVARCHAR(255)) AS VariantDesc,");
			}

		sbFields.Append("sjw.VariantID AS HIDDENVariantID,");
		if( lShowIdents == 2 )
			{
			
			sbFields.Append("'' AS Identgroups,");
			}

		sbFields.Append("ws.WarehouseDesc AS SourceWarehouse,");
		sbFields.Append("wt.WarehouseDesc AS TargetWarehouse,");
		sbFields.Append("ws.WarehouseID AS HIDDENWarehouseID,");
		sbFields.Append("sp.PosState AS HIDDENPosState,");
		sbFields.Append("p.BaseUnit AS HIDDENBaseUnit,");
		sbFields.Append("p.BaseDecimals AS HIDDENBaseDecimals,");
		sbFields.Append("p.StockUnit AS HIDDENStockUnit,");
		// Added and removed quantities are summed per group, so a journal split over several rows
		// of the same warehouse and variant yields one row.
		sbFields.Append("sum(sjw.QuantityAdded) AS HIDDENQuantityAdded,");
		sbFields.Append("sum(sjw.QuantityRemoved) AS HIDDENQuantityRemoved,");
		sbFields.Append("sjm.Unit AS HIDDENUnit,");
		sbFields.Append("'' AS CalcQuantity,");
		sbFields.Append("sum(sp.Quantity) AS HiddenCalcQuantity,");
		sbFields.Append("sp.Unit AS CalcUnit,");
		sbFields.Append("CAST(sp.Price AS NVARCHAR(50)) AS Price ,");
		sbFields.Append("sjm.Price AS HIDDENPrice ,");
		sbFields.Append("CAST('' AS NVARCHAR(255)) AS State,");
		sbFields.Append("sp.ReferenceInfo, sp.ReferenceEntity AS HIDDENReferenceEntity,");

        sbFields.Append("mt.AddPosition as HIDDENAddPosition,");
		sbFields.Append("mt.RemovePosition as HIDDENRemovePosition,");
		sbFields.Append("mt.Transferwarehouse as HIDDENTransferwarehouse,");
		sbFields.Append("mt.TransferWarehouseDevice as HIDDENTransferWarehouseDevice,");
		sbFields.Append("wsps.WarehouseDesc as HIDDENWarehouseDescSPS,");
		sbFields.Append("wspt.WarehouseDesc as HIDDENWarehouseDescSPT,");
		sbFields.Append("wspd.WarehouseDesc as HIDDENWarehouseDescSPD");
        sbFields.Append(",MIN(sjw.InternalProductValue) as InternalProductValue");
        sbFields.Append(",'' as CalcPurchasePrice2");
        sbFields.Append(",p.DivisionDependency as HIDDENDivisionDependency");
        // These subqueries return a description only for movement types with
        // TransferWarehouseDevice = -1. Otherwise they yield NULL.
        sbFields.Append(",(SELECT WarehouseDesc FROM tdWarehouses wsd1 WHERE mt.TransferWarehouseDevice=-1 AND sp.SourceWarehouseID = wsd1.WarehouseID) AS HIDDENWDSourceWarehouseDesc");
        sbFields.Append(",(SELECT WarehouseDesc FROM tdWarehouses wsd2 WHERE mt.TransferWarehouseDevice=-1 AND sp.TargetWarehouseID = wsd2.WarehouseID) AS HIDDENWDTargetWarehouseDesc");
		
		StringBuilder sbTables = new StringBuilder();
		sbTables.Append("tdStockSessions s ");
		sbTables.Append(" INNER JOIN tdStockSessionPos sp ON s.SessionID = sp.SessionID");
		sbTables.Append(" LEFT OUTER JOIN tsDatabaseUsers du ON sp.CreationUser = du.UserInitials");
        sbTables.Append(" LEFT OUTER JOIN tdStockJournalMain sjm ON sp.PosID = sjm.PosID");
        sbTables.Append(" LEFT OUTER JOIN tdStockJournalWarehouse sjw ON sjm.JournalMainID = sjw.JournalMainID");
		sbTables.Append(" LEFT OUTER JOIN tdProductVariants pv ON sjw.VariantID = pv.VariantID");
		sbTables.Append(" INNER JOIN tdStockMovementTypes mt ON sp.MovementType = mt.MovementID");
		sbTables.Append(" LEFT JOIN tdProducts p ON sp.ProductID = p.ProductID");
		sbTables.Append(" LEFT OUTER JOIN tdWarehouses wt ON sjw.WarehouseID = wt.WarehouseID");
		sbTables.Append(" LEFT OUTER JOIN tdWarehouses ws ON sjw.WarehouseID = ws.WarehouseID");
		// The extra conditions make wsps and wspt match only when the position has a source or
		// target warehouse id above 0. This lets the loop tell the two sides apart.
		sbTables.Append(" LEFT OUTER JOIN tdWarehouses wsps ON sjw.WarehouseID = wsps.WarehouseID and sp.SourceWarehouseID > 0");
		sbTables.Append(" LEFT OUTER JOIN tdWarehouses wspt ON sjw.WarehouseID = wspt.WarehouseID and sp.TargetWarehouseID > 0");
		sbTables.Append(" LEFT OUTER JOIN tdWarehouses wspd ON sp.WarehouseDevice = wspd.WarehouseID");
		
		sClause = msGetClause(oClientInfo, sParams);
		
		// sFields is the grouping column list passed to the page query, in the same way
		// glGetRptPageCount uses it as GROUP BY. Every non-aggregated selected column must appear
		// here.
		sFields = "s.SessionID, sp.PosID,sp.MovementDate, mt.MovementName, p.ProductID, p.ProductNumber, p.ManufacturerNumber, p.Matchcode, s.SessionDesc, du.UserName";
		if( bEditionsFull )
			{
			
			sFields += ", pv.VariantDesc";
			}
		
		sFields += ",sjw.VariantID";
		sFields += ", ws.WarehouseDesc, wt.WarehouseDesc,ws.WarehouseID, wt.WarehouseID, sp.PosState, p.BaseUnit, p.BaseDecimals, p.StockUnit, p.DivisionDependency";
		sFields += ", sjm.Unit,sp.Unit,sp.Price,sjm.Price,mt.AddPosition,mt.RemovePosition";
		sFields += ",mt.TransferWarehouse,mt.TransferWarehouseDevice,wsps.WarehouseDesc";
		sFields += ",wspt.WarehouseDesc,wspd.WarehouseDesc,s.MovementDate,sp.MovementDate";
		sFields += ",sp.ReferenceInfo, sp.ReferenceEntity, sp.SourceWarehouseID, sp.TargetWarehouseID";
		// cboOrder values: 0 is chronological, 1 is the same in reverse, 2 is by source warehouse
		// and 3 is by target warehouse. With session info shown, the session keys come before the
		// position keys so each group stays together. Any other value leaves the order empty.
		switch ( glCInt(gsGetXMLText(sParams, "cboOrder")) )
			{
			
			case 0:
				
				if( bHideSessionInfo )
				  {
				  sLastOrderBy = "sp.MovementDate, sp.PosID";
				  }
				else
				  {
				  sLastOrderBy = "s.MovementDate, s.SessionID, sp.MovementDate, sp.PosID";
				  }
				break;
			
			case 1:
				
				if( bHideSessionInfo )
				  {
				  sLastOrderBy = "sp.MovementDate desc, sp.PosID desc";
				  }
				else
				  {
				  sLastOrderBy = "s.MovementDate desc, s.SessionID desc, sp.MovementDate desc, sp.PosID desc";
				  }
				break;
			
			case 2:
				
				if( bHideSessionInfo )
				  {
				  sLastOrderBy = "ws.WarehouseDesc,sp.MovementDate, sp.PosID";
				  }
				else
				  {
				  sLastOrderBy = "ws.WarehouseDesc,s.MovementDate, s.SessionID, sp.MovementDate, sp.PosID";
				  }
				break;
			
			case 3:
				
				if( bHideSessionInfo )
				  {
				  sLastOrderBy = "wt.WarehouseDesc,sp.MovementDate, sp.PosID";
				  }
				else
				  {
				  sLastOrderBy = "wt.WarehouseDesc,s.MovementDate, s.SessionID, sp.MovementDate, sp.PosID";
				  }
				break;
			
			default:
				
				sLastOrderBy = "";
				break;
			
			}
		
		// sFrom holds the field list and sLastProductDesc holds the table list. They are passed
		// under those names through the event and into the page query.
		sFrom = sbFields.ToString();
		sLastProductDesc = sbTables.ToString();

		DynamicObject oRptParams = new DynamicObject();
		string sReport = gsGetXMLText(sParams, "Report");
		
		oRptParams["Params"] = sParams;
		oRptParams["Fields"] = sFrom;
		oRptParams["Tables"] = sLastProductDesc;
		oRptParams["Clause"] = sClause;
		oRptParams["Order"] = sLastOrderBy;
		// GetReportBody handlers may replace fields, tables, clause and order. The values are read
		// back below, so the query always uses what the handlers left.
		gbRaiseAfterEventObject(oClientInfo, "GetReportBody", sReport, "", oRptParams);
		
		sFrom = oRptParams.get_sProp("Fields");
		sLastProductDesc = oRptParams.get_sProp("Tables");
		sClause = oRptParams.get_sProp("Clause");
		sLastOrderBy = oRptParams.get_sProp("Order");

        // Retrieves only page lPage of lPageSize rows from the client data source.
        oRS2 = grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFrom, sLastProductDesc, sClause, sFields, sLastOrderBy, wfEnumDataSources.wfDataSourceClient);

        // Rows are edited on the copy. This allows the source recordset to be closed straight
        // away.
        oRS= grsCopyRecordset(oRS2);
		oRS2.Close();
		string sOrderLastFrom = null;

		// For any cboShowIdents other than 0, a second FROM is prepared to read the serial numbers
		// of each journal warehouse row, restricted to the row's product.
		if( lShowIdents != 0 )
			{
			
			sbTables = new StringBuilder();
			sbTables.Append("tdStockSessions s");
			sbTables.Append(" INNER JOIN tdStockSessionPos sp ON s.SessionID = sp.SessionID");
			sbTables.Append(" LEFT OUTER JOIN tdStockJournalMain sjm ON sp.PosID = sjm.PosID");
			sbTables.Append(" LEFT OUTER JOIN tdStockJournalWarehouse sjw ON sjm.JournalMainID = sjw.JournalMainID");
			sbTables.Append(" LEFT JOIN tdStockJournalSerialNumbers on tdStockJournalSerialNumbers.JournalWarehouseID = sjw.JournalWarehouseID");
			sbTables.Append(" LEFT JOIN tdSerialNumbers on tdSerialNumbers.IdentGroup = tdStockJournalSerialNumbers.IdentGroup AND tdSerialNumbers.ProductID=sjm.ProductID ");
			
			sOrderLastFrom = sbTables.ToString();
			}

        while (!oRS.EOF)
			{
			
			// Position id, price, date and variant are captured before the blanking step can
			// overwrite them. The serial number query below depends on their original values.
			lPosNr = oRS["EntityMovementProof"].lValue;
			cPrice = oRS["HIDDENPrice"].cValue;
			DateTime dtMovementDate2 = oRS["MovementDate"].dtValue;
			int lVariantID = oRS["HiddenVariantID"].lValue;

			bool bDivisionDependency = false;
			
			// With the column off the value is set to 0 and no database lookup is made.
			if( !bShowInventoryAddState )
			  oRS["CalcPurchasePrice2"].Value = 0.0;
			else 
			  {
			
			bDivisionDependency = oRS["HiddenDivisionDependency"].bValue;
			sClause = "ProductID=" + oRS["EntityProducts"].lValue + " AND VariantID=" + lVariantID;

			// Division-dependent products read the stock info of the current division. All others
			// read the row with DivisionNr=0.
			if (bDivisionDependency)
			  oRS["CalcPurchasePrice2"].Value = DataMethods.gcGetDBValue(oClientInfo, "CalcPurchasePrice2", "tdProductStockInfo", sClause + " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
			else
			  oRS["CalcPurchasePrice2"].Value = DataMethods.gcGetDBValue(oClientInfo, "CalcPurchasePrice2", "tdProductStockInfo", sClause + " AND DivisionNr=0");
			  }

            // A NULL sum means no journal warehouse row joined. The quantity then comes from the
            // summed position quantity, converted from its own unit to the base unit. Otherwise
            // the added quantity is used when positive, else the removed quantity.
            if ( IsDBNull(oRS["HIDDENQuantityAdded"].Value) )
				{
				
				cQuantity = oRS["HiddenCalcQuantity"].cValue;
				ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, oRS["CalcUnit"].sValue, oRS["EntityProducts"].lValue, ref cQuantity);
				}
			else if ( oRS["HIDDENQuantityAdded"].cValue > 0 )
				{
				
				cQuantity = oRS["HIDDENQuantityAdded"].cValue;
				}
			else
				{
				
				cQuantity = oRS["HIDDENQuantityRemoved"].cValue;
				}
			decimal dblUnitConversion = 0;
			bool bUnitConversionOperator = false;

            // Reset per row so a conversion that is skipped does not reuse the previous row's
            // value.
            cCalcPurchasePrice2 = 0;
			// Chooses the display unit: BME is the base unit, SME is the position's unit, and LME
			// is the product's stock unit with fallbacks. Prices are rescaled from base to that
			// unit.
			switch ( sUnitType )
				{
				
				// Base unit needs no conversion, so quantity and prices are taken as stored.
				case "BME":
					
					sCalcUnit = oRS["HIDDENBaseUnit"].sValue;
					cCalcQuantity = cQuantity;
					cQState = oRS["HIDDENPrice"].cValue;
				    cCalcPurchasePrice2 = oRS["CalcPurchasePrice2"].cValue;
					break;
				
				case "SME":
					
					sCalcUnit = oRS["CalcUnit"].sValue;
					ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantity, sCalcUnit, oRS["EntityProducts"].lValue, ref cCalcQuantity);
					ProductUnit.gbGetUnitConversion(oClientInfo, oRS["EntityProducts"].lValue, ref dblUnitConversion, ref bUnitConversionOperator, oRS["HIDDENBaseUnit"].sValue, sCalcUnit, oRS["HIDDENBaseUnit"].sValue);
					// A zero factor leaves the prices unconverted. A true operator divides and a
					// false one multiplies. For example, price 2.40 with factor 12 gives 28.80
					// when multiplying and 0.20 when dividing.
					if ( dblUnitConversion != 0 )
						{
						
						if ( bUnitConversionOperator )
							{
							
							cQState = oRS["HIDDENPrice"].cValue / dblUnitConversion;
				            cCalcPurchasePrice2 = oRS["CalcPurchasePrice2"].cValue / dblUnitConversion;
							}
						else
							{
							
							cQState = oRS["HIDDENPrice"].cValue * dblUnitConversion;
							cCalcPurchasePrice2 = oRS["CalcPurchasePrice2"].cValue * dblUnitConversion;
                            }
						}
					break;
				
				case "LME":
					
					// Falls back to the position's unit and then, if still empty, to the base
					// unit.
					sCalcUnit = IIf(IsDBNull(oRS["HIDDENStockUnit"].sValue), oRS["CalcUnit"].sValue, oRS["HIDDENStockUnit"].sValue);
					if ( bIsNullOrEmpty(sCalcUnit) )
						{
						
						sCalcUnit = oRS["HIDDENBaseUnit"].sValue;
						}
					ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantity, sCalcUnit, oRS["EntityProducts"].lValue, ref cCalcQuantity);
					ProductUnit.gbGetUnitConversion(oClientInfo, oRS["EntityProducts"].lValue, ref dblUnitConversion, ref bUnitConversionOperator, oRS["HIDDENBaseUnit"].sValue, sCalcUnit, oRS["HIDDENBaseUnit"].sValue);
					if ( dblUnitConversion != 0 )
						{
						
						// The same operator rule as SME, with the branches written in the opposite
						// order.
						if ( !bUnitConversionOperator )
							{
							
							cQState = oRS["HIDDENPrice"].cValue * dblUnitConversion;
                            cCalcPurchasePrice2 = oRS["CalcPurchasePrice2"].cValue * dblUnitConversion;
						    }
						else
							{
							
							cQState = oRS["HIDDENPrice"].cValue / dblUnitConversion;
                            cCalcPurchasePrice2 = oRS["CalcPurchasePrice2"].cValue / dblUnitConversion;
						    }
						}
					break;
				
				}
		    
			// A row with the same position and product as the previous row has its identifying
			// columns cleared, so only the first row of a repeated position shows them. This
			// applies only when rows are grouped by session. lLastPosNr and sLastPosDesc change
			// only on a new position.
			if ( oRS["EntityMovementProof"].lValue == lLastPosNr && oRS["EntityProducts"].sValue == sLastPosDesc && !bHideSessionInfo )
				{
				
				oRS["EntityMovementProof"].Value = 0;
				oRS["EntityProducts"].Value = 0;
				oRS["ProductNumber"].Value = "";
				oRS["ManufacturerNumber"].Value = "";
				oRS["MovementName"].Value = "";
				oRS["Matchcode"].Value = "";
				oRS["MovementDate"].Value = "";
				if ( bEditionsFull )
					{
					
					// sVariantDesc holds the previous row's variant, set further down, so a
					// variant is blanked only when it repeats.
					if ( oRS["VariantDesc"].sValue == sVariantDesc )
						{
						
						oRS["VariantDesc"].Value = "";
						}
					}
				}
			else
				{
				
				lLastPosNr = oRS["EntityMovementProof"].lValue;
				sLastPosDesc = oRS["EntityProducts"].sValue;
				}
			
			sState = "";
			
			// PosState 0, 1 and 2 map to Saved, Processed and Error. Any other value gives an
			// empty name, which produces the image path Position_.gif.
			switch ( oRS["HIDDENPosState"].lValue )
				{
				
				case 0:
					
					sState = "Saved";
					break;
				
				case 1:
					
					sState = "Processed";
					break;
				
				case 2:
					
					sState = "Error";
					break;
				
				}
			
			oRS["State"].Value = "<img SRC=\"../../images/Stock/Position_" + sState + ".gif\">";
			
			// The decimal count comes from the product's base decimals when the display unit is
			// the base unit. Otherwise it is looked up per product and unit in tdProductUnits.
			if ( sCalcUnit == oRS["HiddenBaseUnit"].sValue )
				{
				
				lCalcQuantityDecimals = oRS["HiddenBaseDecimals"].lValue;
				}
			else
				{
				
				lCalcQuantityDecimals = DataMethods.glGetDBValue(oClientInfo, "UnitDecimals", "tdProductUnits", "ProductID=" + oRS["EntityProducts"].lValue + " AND Unit=" +  gsStr2Sql(sCalcUnit));
				}
			oRS["CalcQuantity"].Value = gsFormatNumber(cCalcQuantity, lCalcQuantityDecimals);
			oRS["CalcUnit"].Value = sCalcUnit;
			if ( bEditionsFull )
				{
				
				// Stored for the repeat check on the next row.
				sVariantDesc = IIf(IsDBNull(oRS["VariantDesc"].Value), "", oRS["VariantDesc"].sValue);
				}
			// The price shows at least two and up to four decimals.
			oRS["Price"].Value = Format(cQState, "0.00##");

            if (bShowInventoryAddState)
              oRS["CalcPurchasePrice2"].Value = Format(cCalcPurchasePrice2, "0.0000##");
			
			// Movement types that neither add nor transfer have no target, so the target is
			// cleared. Non-transfer adds show the wspt description when one joined. For a
			// transfer, the target is cleared on the row whose added quantity is 0, that is, the
			// removing side.
			if ( (oRS["HIDDENAddPosition"].lValue == 0 && oRS["HIDDENTransferWarehouse"].lValue == 0) && oRS["HIDDENTransferWarehouseDevice"].lValue == 0 )
				{
				
				oRS["TargetWarehouse"].Value = "";
				}
			else
				{
				
				if ( oRS["HIDDENTransferWarehouse"].lValue == 0 )
					{
					
					if ( !IsDBNull(oRS["HIDDENWarehouseDescSPT"].Value) )
						{
						
						oRS["TargetWarehouse"].Value = oRS["HIDDENWarehouseDescSPT"].Value;
						}
					}
				else
					{
					
					if ( oRS["HIDDENQuantityAdded"].cValue == 0 )
						{
						
						oRS["TargetWarehouse"].Value = "";
						}
					}
				}
			
			// Mirror of the target rule: it uses RemovePosition and wsps, and clears the source on
			// the transfer row whose removed quantity is 0.
			if ( (oRS["HIDDENRemovePosition"].lValue == 0 && oRS["HIDDENTransferWarehouse"].lValue == 0) && oRS["HIDDENTransferWarehouseDevice"].lValue == 0 )
				{
				
				oRS["SourceWarehouse"].Value = "";
				}
			else
				{
				
				if ( oRS["HIDDENTransferWarehouse"].lValue == 0 )
					{
					
					if ( !IsDBNull(oRS["HIDDENWarehouseDescSPS"].Value) )
						{
						
						oRS["SourceWarehouse"].Value = oRS["HIDDENWarehouseDescSPS"].Value;
						}
					}
				else
					{
					
					if ( oRS["HIDDENQuantityRemoved"].cValue == 0 )
						{
						
						oRS["SourceWarehouse"].Value = "";
						}
					}
				}
			
			// When the position names a warehouse device, its description replaces the short
			// description.
			if ( oRS["HIDDENWarehouseDescSPD"].sValue.Length > 0 )
				{
				
				oRS["Matchcode"].Value = oRS["HIDDENWarehouseDescSPD"].sValue;
				}

			// Bewegung an Fenster, dann beide Lager anzeigen
			if( oRS["HIDDENTransferWarehouseDevice"].bValue == true )
				{
				// Quelllager
				if( (oRS["SourceWarehouse"].sValue).Length == 0 )
					{
					// Falls back to the subquery descriptions, which are filled only for
					// TransferWarehouseDevice = -1.
					oRS["SourceWarehouse"].Value = oRS["HIDDENWDSourceWarehouseDesc"].sValue;
					}

				// Ziellager
				if( (oRS["TargetWarehouse"].sValue).Length == 0 )
					{
					oRS["TargetWarehouse"].Value = oRS["HIDDENWDTargetWarehouseDesc"].sValue;
					}

				// ausgeblendete Spalten auf blank setzen
				oRS["CalcQuantity"].Value = "";
				// Quantity and price are cleared only after both were formatted above, so device
				// movements show neither.
				oRS["Price"].Value = "";
				}

            // The reference is resolved to a readable entity description only when the Referenz
            // column is shown and a reference entity is set.
            if (ReportingTools.gbSettingShowCol(oClientInfo, "SessionPosList", "Referenz"))
			{
				if (bIsNotNullOrEmpty(oRS["HIDDENReferenceEntity"].sValue))
					{
					oRS["ReferenceInfo"].Value = gsGetEntityDesc(oClientInfo, oRS["HIDDENReferenceEntity"].sValue, oRS["ReferenceInfo"].Value, 1);
					}
			}

			if (lShowIdents != 0)
			{
		
		    // Matches the journal warehouse row by warehouse, position, price, movement date and
		    // variant. Because the price is part of the match, the price and date captured before
		    // blanking are used.
		    sClause = "sjw.WarehouseID = " + oRS["HIDDENWarehouseID"].lValue 
					+ " and sp.PosID=" + lPosNr + " and sjm.Price="+Str(cPrice)
					+ " and sjm.MovementDate="+gsDateTime2Sql(dtMovementDate2)
					+ " and sjw.VariantID="+ lVariantID; 

		    StringBuilder sbIdentGroup = new StringBuilder();
			int lDimID = 0;
		
		    // Results are ordered by dimension and serial number, so numbers of the same ident
		    // group arrive together.
		    oRS2 = DataMethods.grsGetDBRecordset(oClientInfo, "tdStockJournalSerialNumbers.IdentGroup ,SerialNumber", sOrderLastFrom, sClause,"", "tdSerialNumbers.DimensionID,SerialNumber" );
            while( !oRS2.EOF)
                {

                // Consecutive numbers of one ident group are joined with " - ", and groups are
                // separated by "; ". For example, (5,A), (5,B), (7,C) gives "A - B; C". Rows with
                // ident group 0, including unmatched left-join rows, are skipped.
                if (oRS2["IdentGroup"].lValue != 0)
                {
                    if (oRS2["IdentGroup"].lValue == lDimID)
                        sbIdentGroup.Append(" - ");
                    else
                    {
                        if (lDimID != 0 && sbIdentGroup.Length>0)
                            sbIdentGroup.Append("; ");
                        lDimID = oRS2["IdentGroup"].lValue;
                    }

                    sbIdentGroup.Append(oRS2["SerialNumber"].sValue);
                }
				oRS2.MoveNext();
				}
			if( sbIdentGroup.Length > 0 )
				{
				
				// For -1 the numbers go into the short description after a line break. For other
				// non-zero values, that is 2 where the header adds the column, they go into
				// Identgroups.
				if ( lShowIdents == -1 )
					{
					
                    if (bIsNotNullOrEmpty(oRS["Matchcode"].sValue))
                        oRS["Matchcode"].Value = oRS["Matchcode"].sValue + "<BR>";
                    oRS["Matchcode"].Value = oRS["Matchcode"].sValue + sbIdentGroup.ToString(); 
					}
				else
					{
					
					oRS["Identgroups"].Value = sbIdentGroup.ToString();
					}
				}
			}
		oRS.MoveNext();
		}
		
		functionReturnValue = oRS;
		
		return functionReturnValue;
		}

	/// <summary>
	/// No report footer is provided, and null is returned.
	/// </summary>
	public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
		wfIRptInterface.clsRptFooter functionReturnValue = null;

		return functionReturnValue;
		}

    /// <summary>
    /// No group footer is provided, and null is returned.
    /// </summary>
    public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
		wfIRptInterface.clsRptFooter functionReturnValue = null;

		return functionReturnValue;
		}

	/// <summary>
	/// Counts the grouped positions with the same clause as the body and converts the count to
	/// pages. sInfoText is left unchanged.
	/// </summary>
	public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
		int functionReturnValue = 0;
		int lPageSize;
		string sClause;
		bool bEditionsFull = gbCheckUserEditions(oClientInfo, "WWS");
		
		// Mirrors the body's joins, with NOLOCK hints on each table for the count query.
		string sFrom = "tdStockSessions s  WITH (NOLOCK) ";
		sFrom += " INNER JOIN tdStockSessionPos sp WITH (NOLOCK) ON s.SessionID = sp.SessionID ";
        sFrom += " LEFT OUTER JOIN tdStockJournalMain sjm WITH (NOLOCK) ON sp.PosID = sjm.PosID ";
        sFrom += " LEFT OUTER JOIN tdStockJournalWarehouse sjw WITH (NOLOCK) ON sjm.JournalMainID = sjw.JournalMainID ";
		sFrom += " LEFT OUTER JOIN tdProductVariants pv WITH (NOLOCK) ON sjw.VariantID = pv.VariantID ";
		sFrom += " INNER JOIN tdStockMovementTypes mt WITH (NOLOCK) ON sp.MovementType = mt.MovementID ";
		sFrom += " LEFT JOIN tdProducts p WITH (NOLOCK) ON sp.ProductID = p.ProductID ";
		sFrom += " LEFT OUTER JOIN tdWarehouses wt WITH (NOLOCK) ON sjw.WarehouseID = wt.WarehouseID ";
        sFrom += " LEFT OUTER JOIN tdWarehouses ws WITH (NOLOCK) ON sjw.WarehouseID = ws.WarehouseID";
		sFrom += " LEFT OUTER JOIN tdWarehouses wsps WITH (NOLOCK) ON sjw.WarehouseID = wsps.WarehouseID and sp.SourceWarehouseID > 0";
		sFrom += " LEFT OUTER JOIN tdWarehouses wspt WITH (NOLOCK) ON sjw.WarehouseID = wspt.WarehouseID and sp.TargetWarehouseID > 0";
		sFrom += " LEFT OUTER JOIN tdWarehouses wspd WITH (NOLOCK) ON sp.WarehouseDevice = wspd.WarehouseID";
		
		sClause = msGetClause(oClientInfo, sParams);
		
		string sFields = "s.SessionID, sp.PosID,sp.MovementDate, mt.MovementName, p.ProductID, p.ProductNumber, p.ManufacturerNumber, p.Matchcode";
		if( bEditionsFull )
			{
			
			sFields += ", pv.VariantDesc";
			}
		
		sFields += ", ws.WarehouseDesc, wt.WarehouseDesc, sp.PosState, p.BaseUnit, p.StockUnit";
		sFields += ", sjm.Unit,sp.Unit,sp.Price,sjm.Price,mt.AddPosition,mt.RemovePosition";
		sFields += ",mt.TransferWarehouse,mt.TransferWarehouseDevice,wsps.WarehouseDesc";
		sFields += ",wspt.WarehouseDesc,wspd.WarehouseDesc,s.MovementDate,sp.MovementDate";
		
		// msGetClause returns a bare condition, so WHERE is added here only when there is one.
		if( bIsNotNullOrEmpty(sClause) )
			{
			
			sClause = " WHERE " + sClause;
			}
		
		// Counts the rows of a grouped subquery, so the count matches the body's one-row-per-group
		// output rather than the raw join rows.
		string sFilterTablename = "(SELECT sp.PosID FROM " + sFrom + sClause + " GROUP BY " + sFields + ") as Stock";
		int lRecordCount = DataMethods.glGetDBCount(oClientInfo, sFilterTablename);
		
		//---------------------------------------------------------------
		//---- Generiere Rückgabe
		//---------------------------------------------------------------
		
		if ( lRecordCount > 0 )
			{
			lPageSize = glGetPageSize(oClientInfo, wfEnumPageSize.wfPageSizeReporting);
			// Rounds up. For example, 101 rows at page size 50 gives (100)/50+1 = 3 pages.
			functionReturnValue = (lRecordCount - 1) / lPageSize + 1;
			}
		else
			{
			functionReturnValue = 0;
			}
		
		return functionReturnValue;
		}

	/// <summary>
	/// Builds the shared filter from the parameter XML by ANDing each condition that applies. It
	/// then adds the movement type permission clause, and the ReportClause event may replace the
	/// result.
	/// </summary>
	string msGetClause(ClientInfo oClientInfo, string sParams)
		{
		string functionReturnValue = null;
		string sClause, sCTemp;
		string sCTemp2="", sCTemp3;
		string sFilterTablename="", sFieldName;
		string sFromExt=null, sToExt;
		DateTime dtTemp;

		XmlDocument oParams = new XmlDocument();
		oParams.loadXML(sParams);
		// The end date is moved one day later and compared with "<" below, so positions at any
		// time on the chosen last day are included. For example, To=31st becomes < 1st of the next
		// day.
		XmlNode oNode = oParams.selectSingleNode("//*/txtMovementDateTo");
		if( oNode != null )
		{
			dtTemp = gdtCDate(oNode.text);
			dtTemp = DateAdd("d", 1,dtTemp);
			oNode.text = gsCStr(dtTemp);
		}
		// The edited XML replaces sParams, so every later read sees the shifted date.
		sParams = oParams.xml;

		sClause = "";
		sFieldName = "cboUser:s.Username='$1'";
        sClause = DataTools.gsClauseAnd(sClause, gsBuildClauseFromXML(sFieldName, sParams));
		
		// Without chkAllDivisions, only positions of the current division are listed.
		if( bIsNullOrEmpty(gsGetXMLText(sParams, "chkAllDivisions")) )
			{
			
            sClause = DataTools.gsClauseAnd(sClause, "sp.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
			}
		
		// An empty or unknown cboPosState adds no state filter.
		switch ( gsGetXMLText(sParams, "cboPosState") )
			{
			
			case "saved":
				
				sClause = DataTools.gsClauseAnd(sClause, "sp.PosState=0");
				break;
			
			case "processed":
				
				sClause = DataTools.gsClauseAnd(sClause, "sp.PosState=1");
				break;
			
			case "error":
				
				sClause = DataTools.gsClauseAnd(sClause, "sp.PosState=2");
				break;
			
			}

		sFieldName = "cboMovementType:sp.MovementType=$1";
        sClause = DataTools.gsClauseAnd(sClause, gsBuildClauseFromXML(sFieldName, sParams));

		// Each entry in these maps is "param:condition". gsBuildClauseFromXML fills in $1 or
		// $Date$ from the named parameter.
		sFieldName = "txtSessionFromExt:s.SessionDesc>='$1';txtSessionToExt:s.SessionDesc<='$1';txtMovementDateFrom:sp.MovementDate>=$Date$;txtMovementDateTo:sp.MovementDate<$Date$;";
        sClause = DataTools.gsClauseAnd(sClause, gsBuildClauseFromXML(sFieldName, sParams));

		sFieldName = "txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1'";
        sClause = DataTools.gsClauseAnd(sClause, gsBuildClauseFromXML(sFieldName, sParams));
		
		sToExt = gsGetXMLText(sParams, "txtWarehouseToExt");
		sFromExt = gsGetXMLText(sParams, "txtWarehouseFromExt");
		// The warehouse range matches either the source or the target description. A to-value
		// alone adds no condition.
		if( bIsNotNullOrEmpty(sFromExt) )
			{
			
			sCTemp2 = "(ws.WarehouseDesc IS NOT NULL AND (ws.WarehouseDesc >= " + gs2Sql(sFromExt);
			sCTemp3 = "(wt.WarehouseDesc IS NOT NULL AND (wt.WarehouseDesc >= " + gs2Sql(sFromExt);
			if( bIsNotNullOrEmpty(sToExt) )
				{
				
				sCTemp2 = sCTemp2 + " AND ws.WarehouseDesc <= " + gs2Sql(sToExt) + "))";
				sCTemp3 = sCTemp3 + " AND wt.WarehouseDesc <= " + gs2Sql(sToExt) + "))";
				}
			else
				{
				
				sCTemp2 = sCTemp2 + "))";
				sCTemp3 = sCTemp3 + "))";
				}
			sFilterTablename = "(" + sCTemp2 + " OR " + sCTemp3 + ")";
			}
        sClause = DataTools.gsClauseAnd(sClause, sFilterTablename);
		
		sCTemp = gsGetXMLText(sParams, "cboProductGroup");
		if( bIsNotNullOrEmpty(sCTemp) )
			{
			
			// With chkSubProductGroups set to "-1", all groups whose tree path starts with the
			// chosen group's path are included. If no path is found, only the exact group matches.
			if( gsGetXMLText(sParams, "chkSubProductGroups") != "-1" )
				{
				
                sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + gs2Sql(sCTemp));
				}
			else
				{
				
				sCTemp2 = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + gs2Sql(sCTemp));
				if( bIsNotNullOrEmpty(sCTemp2) )
					{
					
					sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + gs2Sql(sCTemp2 + "%") + ")");
					}
				else
					{
					sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + gs2Sql(sCTemp));
					}
				}
			}
		
		string _tmp = gsGetEntityPermissionClause(oClientInfo, "StockMovementTypes");
		// The permission clause is written against tdStockMovementTypes and is rewritten to the
		// alias mt used in these queries.
		_tmp = Replace(_tmp, "tdStockMovementTypes.", "mt.", true);
        sClause = DataTools.gsClauseAnd(sClause, _tmp);

		DynamicObject oRptParams = new DynamicObject();
		string sReport = gsGetXMLText(sParams, "Report");
		
		oRptParams["Params"] = sParams;
		oRptParams["Clause"] = sClause;
		// ReportClause handlers can replace the finished clause, and both the body and the page
		// count use the result.
		gbRaiseAfterEventObject(oClientInfo, "ReportClause", sReport, "", oRptParams);
		
		sClause = oRptParams.get_sProp("Clause");
		
		functionReturnValue = sClause;
		
		return functionReturnValue;
		}

	}
}
