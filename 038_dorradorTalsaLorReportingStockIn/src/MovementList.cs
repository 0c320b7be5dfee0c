/*
 * Builds a stock movement log report for the reporting host, grouped by stock session. All
 * parameters arrive as one XML string, sParams, and are read by element name. msGetClause turns
 * those parameters into one WHERE clause, which both glGetRptPageCount and grsGetRptBody apply
 * over the same table joins. grsGetRptBody pages a grouped query and copies the result. It then
 * walks the copy to fill the calculated quantity and unit columns and to blank fields repeated
 * from the row above. gsGetRptInfoString reads the session ID that the body emits as RptGroupValue
 * and turns it into a group header line.
 */
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using dorrador.Sys.Data;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using Main = dorrador.Sys.Main;

namespace dorrador.TalsaLor.Reporting.StockInfo{
	public class MovementList : IRptInterface{
		public string gsGetRptCaption( ClientInfo oClientInfo, string sParams){
			string sRptCaption;

			sRptCaption = Main.Dictionary.gsTranslate(oClientInfo, "Lagerbewegungsprotokoll");
			sRptCaption = Main.Dictionary.gsTranslate(oClientInfo, sRptCaption);

			return sRptCaption;
		}

		public string gsGetRptInfoString( ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString){
			string sInfoString = "";
			string[] sa;
			Recordset rs;
			long lSessionID;
		
			// Only the group header is produced here; every other info kind returns an empty
			// string.
			if(nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader){
				// RptGroupValue holds s.SessionID as selected in grsGetRptBody. If it does not
				// parse, lSessionID becomes 0 and the lookup runs for SessionID=0.
				long.TryParse(XmlFunctions.gsGetXMLText(sParams, "RptGroupValue"), out lSessionID);
				rs = DataMethods.grsGetDBRecordset(oClientInfo, "SessionDesc," + 
				                                  "MovementDate," +
				                                  "Username", "tdStockSessions", 
				                                   "SessionID=" + lSessionID.ToString());
				
				// When no session row is found, the header stays empty and carries no prefix
				// either.
				if(!rs.EOF){
					sa = new string[]{"Sitzungsname", "Erfassungsdatum", "Benutzer"};
					// The labels are translated in place, so their positions 0 to 2 must keep
					// matching the fields they label below.
					Main.Dictionary.gbTranslateArray(oClientInfo, ref sa);
					// The stored user name is shown through Main.User.gsGetUserDesc instead of
					// being printed raw.
					sInfoString = sa[0] + ": " + rs.get_Fields("SessionDesc").sValue + "; " + 
					              sa[1] + ": " + rs.get_Fields("MovementDate").sValue + "; " + 
					              sa[2] + ": " + Main.User.gsGetUserDesc(oClientInfo, rs.get_Fields("UserName").sValue);
					rs = null;
					sInfoString = "$EntityStockSessions$" + sInfoString;
				}
			
			}
			
			return sInfoString;
		}

		public clsRptHeader goGetRptHeader( ClientInfo oClientInfo, string sParams )	{

			clsRptHeader oRptHeader;

			oRptHeader = new clsRptHeader();

			// Columns are added in display order and should follow the visible columns of the body
			// select.
			oRptHeader.gAddItem("50", "Bew.Art.", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("50", "Artikelnummer", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("*", "Kurzbezeichnung", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("60", "Variante", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("70", "Quelllager", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			oRptHeader.gAddItem("70", "Ziellager", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			
			oRptHeader.gAddItem("50", "Menge", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			
			oRptHeader.gAddItem("50", "ME", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft);
			
			// The value column appears only when chkShowDetails is exactly "-1". This is the same
			// test that makes grsGetRptBody select sjm.Price.
			if (XmlFunctions.gsGetXMLText(sParams, "chkShowDetails") == "-1"){
				oRptHeader.gAddItem("50", "Wert", wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight);
			}
			
			// The German captions above act as dictionary keys and are translated once, after
			// every item has been added.
			oRptHeader.gbTranslateDescriptions(oClientInfo, "");

			return oRptHeader;

		}

		public Recordset grsGetRptBody( ClientInfo oClientInfo, string sParams, int lPage )	{

			// Rows per page.

			int lPageSize;

			// The where clause.

			string sClause;

			// Recordset for holding data.

			Recordset rs;
			Recordset rsValues;
			// Select clause.

			string sSelect;
			string sExtension1;
			bool bShowDetails;
			decimal decValue = 0;
			decimal quantityToConvert;
			string strBaseUnit = "";
			string unitType;
			long lastMovementProofID = 0;
			string lastProductName = "";
			string lastVariantDesc = "";

			// The body and glGetRptPageCount read the same page size setting, so the page numbers
			// they use line up.
			lPageSize = Main.Settings.glGetPageSize(oClientInfo);
			bShowDetails = XmlFunctions.gsGetXMLText(sParams, "chkShowDetails") == "-1";
			
			// Only "BME" and "LME" are handled below. For any other value, CalcQuantity and
			// CalcUnit keep their initial 0 and "", or whatever the previous row left.
			unitType = XmlFunctions.gsGetXMLText(sParams, "cboUnitType");

			// In detail mode each journal warehouse row is listed with its price. Otherwise
			// quantities are summed per unit. CalcQuantity and CalcUnit are typed placeholders
			// that the loop below overwrites.
			if (bShowDetails)
				sExtension1 = "sjw.QuantityAdded AS HIDDENQuantityAdded, sjw.QuantityRemoved AS HIDDENQuantityRemoved, sjw.Unit AS HIDDENUnit, " +
					"CAST(0 AS MONEY) AS CalcQuantity, CAST('' AS NVARCHAR(50)) AS CalcUnit, sjm.Price ";
			else
				sExtension1 = "SUM(sjw.QuantityAdded) AS HIDDENQuantityAdded, " +
					"SUM(sjw.QuantityRemoved) AS HIDDENQuantityRemoved, sjw.Unit AS HIDDENUnit, " +
					"CAST(0 AS MONEY) AS CalcQuantity, CAST('' AS NVARCHAR(50)) AS CalcUnit";
			
			// The session ID is aliased RptGroupValue, which is the value later passed back to
			// gsGetRptInfoString for the group header.
			sSelect = "SELECT s.SessionID AS RptGroupValue, " +
				"CAST(sp.PosID AS NVARCHAR(50)) AS EntityMovementProof, " +
				"mt.MovementName, " +
				"CAST(p.ProductID AS NVARCHAR(50)) AS EntityProducts, " +
				"CAST(p.ProductNumber AS NVARCHAR(50)) AS ProductNumber, " +
				"CAST(p.Matchcode AS NVARCHAR(50)) AS Matchcode, " +
				"CAST(pv.VariantDesc AS NVARCHAR(50)) AS VariantDesc, " +
				"ws.WarehouseDesc AS SourceWarehouse, " +
				"wt.WarehouseDesc AS TargetWarehouse, " +
				"p.BaseUnit AS HIDDENBaseUnit, " +
				"p.StockUnit AS HIDDENStockUnit, " +
				sExtension1;
			
			// The joins must stay the same as those counted in glGetRptPageCount, because both
			// apply the clause from msGetClause with the same aliases.
			sSelect = sSelect + " FROM tdStockSessions s " + 
				" INNER JOIN tdStockSessionPos sp ON s.SessionID = sp.SessionID " +
				" INNER JOIN tdStockJournalMain sjm ON sp.PosID = sjm.PosID " +
				" INNER JOIN tdStockJournalWarehouse sjw ON sjm.JournalMainID = sjw.JournalMainID " +
				" LEFT OUTER JOIN tdProductVariants pv ON sjw.VariantID = pv.VariantID " +
				" INNER JOIN tdStockMovementTypes mt ON sp.MovementType = mt.MovementID " +
				" INNER JOIN tdProducts p ON sp.ProductID = p.ProductID " +
				" LEFT OUTER JOIN tdWarehouses wt ON sp.TargetWarehouseID = wt.WarehouseID " +
				" LEFT OUTER JOIN tdWarehouses ws ON sp.SourceWarehouseID = ws.WarehouseID";

			// The common clause.
			sClause = msGetClause(oClientInfo, sParams);
			
			// Add the where cause to the Select.
			if (bShowDetails){
				// The GROUP BY tail has to list every non-aggregated column of the first
				// sExtension1. In detail mode that includes the quantities and price, so rows
				// identical in all of them merge.
				sExtension1 = "sjw.QuantityAdded, sjw.QuantityRemoved, sjw.Unit, sjm.Price";
			}
			else{
				sExtension1 = "sjw.Unit";
			}
			
			sSelect = sSelect + " WHERE " + sClause;
			// s.SessionDesc is grouped although it is not selected.
			sSelect = sSelect + " GROUP BY s.SessionID, sp.PosID, s.SessionDesc, mt.MovementName, p.ProductID, p.ProductNumber, p.Matchcode, pv.VariantDesc, ws.WarehouseDesc, wt.WarehouseDesc, p.BaseUnit, p.StockUnit, " + sExtension1;

			// Retrieve the Recordset with the Select clause.
			rs = DataMethods.grsGetDBRecordsetPageDirect(oClientInfo, lPage, lPageSize, sSelect);
			
			// The loop below writes into the fields of this copy, and the copy is what gets
			// returned.
			rsValues = DataTools.grsCopyRecordset(rs);
			rs = null;
			
			// Loop the recordset and calculate the relevant values.
			// Also display some fields only in the first row, if they equal each other.
			while(!rsValues.EOF){
				// The quantity shown comes from the side that is not zero. For example, added 0
				// and removed 5 gives 5, and added 3 and removed 0 gives 3. When both are
				// non-zero, the added quantity is used.
				if(rsValues.get_Fields("HIDDENQuantityAdded").cValue == 0){
					quantityToConvert = rsValues.get_Fields("HIDDENQuantityRemoved").cValue;
				} else if(rsValues.get_Fields("HIDDENQuantityRemoved").cValue == 0){
					quantityToConvert = rsValues.get_Fields("HIDDENQuantityAdded").cValue;
				} else {
					quantityToConvert = rsValues.get_Fields("HIDDENQuantityAdded").cValue;
				}
				
				// "BME" shows the raw quantity in the product base unit. "LME" targets the product
				// stock unit, or the row unit when the stock unit is NULL, and
				// gbConvertToTargetUnit writes the converted amount into decValue by reference.
				switch(unitType){
					case "BME":
						strBaseUnit = rsValues.get_Fields("HIDDENBaseUnit").sValue;
						decValue = quantityToConvert;
					break;
					case "LME":
						strBaseUnit = BasicFunctions.IIf(DataTypeFunctions.IsDBNull(rsValues.get_Fields("HIDDENStockUnit").Value), rsValues.get_Fields("HIDDENUnit").sValue, rsValues.get_Fields("HIDDENStockUnit").sValue);
						Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, quantityToConvert, strBaseUnit, rsValues.get_Fields("EntityProducts").lValue, ref decValue);
					break;
				}
				
				// A row that repeats the previous row's position and product has those columns
				// blanked. For example, three rows for position 7 and product 12 show these
				// details only on the first row.
				if(rsValues.get_Fields("EntityMovementProof").lValue == lastMovementProofID && rsValues.get_Fields("EntityProducts").sValue == lastProductName){
					// The last values are stored before the fields are overwritten. The next row
					// is then compared against real IDs and not against the blanked 0.
					lastMovementProofID = rsValues.get_Fields("EntityMovementProof").lValue;
					lastProductName = rsValues.get_Fields("EntityProducts").sValue;
					rsValues.get_Fields("EntityMovementProof").Value = 0;
					rsValues.get_Fields("EntityProducts").Value = 0;
					rsValues.get_Fields("ProductNumber").Value = "";
					rsValues.get_Fields("MovementName").Value = "";
					rsValues.get_Fields("Matchcode").Value = "";
					
					// The variant text is blanked only when it equals the variant remembered from
					// an earlier repeated row. NULL is remembered as "".
					if(rsValues.get_Fields("VariantDesc").sValue == lastVariantDesc){
						lastVariantDesc = BasicFunctions.IIf(DataTypeFunctions.IsDBNull(rsValues.get_Fields("VariantDesc").sValue),"",rsValues.get_Fields("VariantDesc").sValue);
						rsValues.get_Fields("VariantDesc").Value = "";
					}else{
						lastVariantDesc = BasicFunctions.IIf(DataTypeFunctions.IsDBNull(rsValues.get_Fields("VariantDesc").sValue),"",rsValues.get_Fields("VariantDesc").sValue);
					}
					
				}else{
					// A new position or product starts a new block, so its values become the
					// reference for the rows that follow.
					lastMovementProofID = rsValues.get_Fields("EntityMovementProof").lValue;
					lastProductName = rsValues.get_Fields("EntityProducts").sValue;
				}

				// The calculated quantity and unit are written on every row, blanked or not.
				rsValues.get_Fields("CalcQuantity").Value = decValue;
				rsValues.get_Fields("CalcUnit").Value = strBaseUnit;
				rsValues.MoveNext();
			}
			
			return rsValues;

		}
		
		/// <summary>
		/// The report has no page footer.
		/// </summary>
		public clsRptFooter goGetRptFooter( ClientInfo oClientInfo, string sParams, ref string sRepeatParam )	{
			return null;
		}

		/// <summary>
		/// No footer is produced per session group either.
		/// </summary>
		public clsRptFooter goGetRptGroupFooter( ClientInfo oClientInfo, string sParams, object vntGroupValue)	{
			return null;
		}

		/// <summary>
		/// Counts rows over the same joins and clause that the body uses, but without the body's
		/// GROUP BY. The count is then turned into whole pages.
		/// </summary>
		public int glGetRptPageCount( ClientInfo oClientInfo, string sParams, ref string sInfoText)	{

			// The where clause.

			string sClause;

			// Record count

			int lRecordCount;

			// Rows per page.

			int lPageSize;
			
			// The common clause.
			sClause = msGetClause(oClientInfo, sParams);
			
			lRecordCount = DataMethods.glGetDBCount(oClientInfo, "dbo.tdStockSessions s " + 
			                                        " INNER JOIN dbo.tdStockSessionPos sp " + 
			                                        " ON s.SessionID = sp.SessionID " +
			                                        "INNER JOIN dbo.tdStockJournalMain sjm ON sp.PosID = sjm.PosID " +
			                                        "INNER JOIN dbo.tdStockJournalWarehouse sjw " + 
			                                        " ON sjm.JournalMainID = sjw.JournalMainID " + 
			                                        " LEFT OUTER JOIN dbo.tdProductVariants pv " + 
			                                        " ON sjw.VariantID = pv.VariantID " + 
			                                        " INNER JOIN dbo.tdStockMovementTypes mt " + 
			                                        " ON sp.MovementType = mt.MovementID " + 
			                                        " INNER JOIN dbo.tdProducts p " + 
			                                        " ON sp.ProductID = p.ProductID" + 
			                                        " LEFT " + 
			                                        " OUTER JOIN dbo.tdWarehouses wt " + 
			                                        " ON sp.TargetWarehouseID = wt.WarehouseID " + 
			                                        " LEFT OUTER JOIN dbo.tdWarehouses ws" +
			                                        " ON sp.SourceWarehouseID = ws.WarehouseID",sClause);

			
			// Rounds up: 45 rows with a page size of 20 give (45 - 1) / 20 + 1 = 3 pages. Zero
			// rows give 0 pages.
			if (lRecordCount > 0){
				
				lPageSize = Main.Settings.glGetPageSize(oClientInfo);
				return (lRecordCount - 1) / lPageSize + 1;
				
			}else{
				return 0;
			}
			
		}
		
		/// <summary>
		/// Builds the WHERE clause shared by the body and the page count. It works on a local copy
		/// of the parameters, so the caller's sParams is not changed.
		/// </summary>
		private string msGetClause( ClientInfo oClientInfo,
		                            string sParams )	{
			
			string sClause;

			string sClause1;

			string sClause2;
			string stringWhereClause;
			string stringWhereStock;
			string stringWhereQty;
			string stringWhereQtyRemove = "";
			
			XmlDocument oXMLDoc;
			XmlNode oNode;

			/* Data is comming from two columns for stock. So search is condense. */
			string filterJournalWarehouses;
			string filterSourceWarehouse;
			string filterTargetWarehouse;
			
			oXMLDoc = new XmlDocument();
			oXMLDoc.loadXML(sParams);
			
			// The end date is moved forward one day and later compared with "<". For example, an
			// end date of the 31st becomes the 1st of the next month, so movements at any time on
			// the 31st are still included.
			oNode = oXMLDoc.selectSingleNode("//*/txtMovementDateTo");
			
			if((oNode != null)){
				DateTime strDate;
				strDate = DataTypeFunctions.gdtCDate(oNode.text);
				strDate = DataTypeFunctions.DateAdd("d", 1, strDate);
				oNode.text = DataTypeFunctions.gsCStr(strDate);
			}
			
			// The shifted date is written back into the local sParams, so the clause builders
			// below read the adjusted value.
			sParams = oXMLDoc.xml;
			
			// Only positions with PosState 1 are reported.
			sClause = "sp.PosState=1";
			// Add the user.
			stringWhereClause = "cboUser:s.Username='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(stringWhereClause, sParams));
			
			// Restrict to the current division.
			if(Extensions.bIsNullOrEmpty(XmlFunctions.gsGetXMLText(sParams, "chkAllDivisions"))){
				sClause = DataTools.gsClauseAnd(sClause, "s.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
			}
			
			stringWhereStock = "txtSessionFromExt:s.SessionDesc>='$1';" + 
				"txtSessionToExt:s.SessionDesc<='$1';" + 
				"txtMovementDateFrom:s.MovementDate>=$Date$;" + 
				"txtMovementDateTo:s.MovementDate<$Date$;";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(stringWhereStock, sParams));
			
			// Add the product.
			stringWhereQty = "txtProductFromExt:p.ProductNumber>='$1';" + 
				"txtProductToExt:p.ProductNumber<='$1'";
			sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(stringWhereQty, sParams));
			
			// Add the warehouse clause.
			
			// Filter for the ToWareHouse.
			filterTargetWarehouse = XmlFunctions.gsGetXMLText(sParams, "txtWarehouseToExt");
			
			// Filter for the FromReHouse.
			string strWarehouseFrom;
			strWarehouseFrom = XmlFunctions.gsGetXMLText(sParams, "txtWarehouseFromExt");
			
			// When a FromWarehouse is set, filter for both WareHouseDesc columns.
			if (Extensions.bIsNotNullOrEmpty(strWarehouseFrom)){

				filterSourceWarehouse = "(ws.WarehouseDesc IS NOT NULL AND (ws.WarehouseDesc >= " + Extensions.gs2Sql(strWarehouseFrom);
				filterJournalWarehouses = "(wt.WarehouseDesc IS NOT NULL AND (wt.WarehouseDesc >= " + Extensions.gs2Sql(strWarehouseFrom);

				// When a ToWarehouse is given.
				if (Extensions.bIsNotNullOrEmpty(filterTargetWarehouse)){
					filterSourceWarehouse = filterSourceWarehouse + " AND ws.WarehouseDesc <= " + Extensions.gs2Sql(filterTargetWarehouse) + "))";
					filterJournalWarehouses = filterJournalWarehouses + " AND wt.WarehouseDesc <= " + Extensions.gs2Sql(filterTargetWarehouse) + "))";
				}
				else{
					filterSourceWarehouse = filterSourceWarehouse + "))";
					filterJournalWarehouses = filterJournalWarehouses + "))";
				}

				stringWhereQtyRemove = "(" + filterSourceWarehouse + " OR " + filterJournalWarehouses + ")";

			}


			// This part is appended with " AND " directly, and only when the warehouse filter was
			// built.
			sClause = sClause + BasicFunctions.IIf(Extensions.bIsNotNullOrEmpty(stringWhereQtyRemove), " AND " + stringWhereQtyRemove, "");

			// Filter the Product group.
			string strProductGroup;
			strProductGroup = XmlFunctions.gsGetXMLText(sParams, "cboProductGroup");
			// Without chkSubProductGroups set to "-1", only the exact group matches.
			if(Extensions.bIsNotNullOrEmpty(strProductGroup)){

				// Recurse to the subproduct groups?
				if(XmlFunctions.gsGetXMLText(sParams, "chkSubProductGroups") != "-1"){
					sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + Extensions.gs2Sql(strProductGroup));
				}else{
					// Recurse to the product groups.
					sClause1 = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + Extensions.gs2Sql(strProductGroup), "");
					if(Extensions.bIsNotNullOrEmpty(sClause1)){
						sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups " + "WHERE ProductGroupTree LIKE " + Extensions.gs2Sql(sClause1 + "%") + ")");
					}else{
						sClause = DataTools.gsClauseAnd(sClause, "p.ProductGroup=" + Extensions.gs2Sql(strProductGroup));
					}
				}
			}

			// Filter Movement Types.
			string filter;
			// The movement type permission clause refers to the table name, so it is rewritten to
			// the alias mt used in the joins.
			filter = EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "StockMovementTypes", "");
			filter = StringFunctions.Replace(filter, "tdStockMovementTypes", "mt", true);
			sClause = DataTools.gsClauseAnd(sClause,filter);

			// Return the clause.
			return sClause;

		}

	}
}
