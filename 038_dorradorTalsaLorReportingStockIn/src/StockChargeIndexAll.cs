/*
 * Builds a paged charge report across all products, grouped by product ID, through the same report
 * interface. It adds attribute columns, charge name and description columns, and filters on
 * warehouse, product and charge number ranges, product group, stock presence and record
 * permissions. goGetRptHeader fills the three attribute strings that grsGetRptBody later appends
 * to its fields, tables and grouping. The header call must therefore run first on the same
 * instance for those columns to reach the body. msTables and msGetClause supply the shared join
 * and condition to both the body and the page count.
 */
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Reporting.wfIRptInterface;
using System;

namespace dorrador.TalsaLor.Reporting.StockInfo
{
	public class StockChargeIndexAll : IRptInterface
	{
		/// <summary>
		/// Filled by gAddAttributeColumns in goGetRptHeader. Until then they are null, and
		/// concatenating null strings in C# adds nothing.
		/// </summary>
		private string sAttrFields;
		private string sAttrGroupFields;
		private string sAttrTables;

		#region IRptInterface implementation

		public string gsGetRptCaption(ClientInfo oClientInfo, string sParams)
		{
			return Dictionary.gsTranslate(oClientInfo, "Chargenverzeichnis");
		}

		public string gsGetRptInfoString(ClientInfo oClientInfo, string sParams, wfIRptInterface.PublicEnums.wfEnumRptInfoStrings nInfoString)
		{
			if (nInfoString == wfIRptInterface.PublicEnums.wfEnumRptInfoStrings.wfRptInfoGroupHeader) {
				// Looks up the description of the product in RptGroupValue using index field 1 and
				// prefixes it with "$EntityProducts$"; every other info string is empty, so no
				// no-content message exists here.
				var sArtikel = Entities.gsGetEntityDesc(oClientInfo, "Products", Convert.ToString(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "RptGroupValue", "")), (int)wfEnumEntityDescType.wfEntityDescTypeIndexField1);
                sArtikel = "$EntityProducts$" + sArtikel;
                return sArtikel;
			} else {
				return "";
			}
		}

        public dorrador.TalsaLor.Reporting.wfIRptInterface.clsRptHeader goGetRptHeader(ClientInfo oClientInfo, string sParams)
		{
            var oHeader = new wfIRptInterface.clsRptHeader();

            oHeader = new wfIRptInterface.clsRptHeader();
			// Ten fixed columns come first; attribute columns are appended after them by
			// gAddAttributeColumns.
			oHeader.gAddItem("*", "Charge", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			oHeader.gAddItem("120", "Chargenname", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
			oHeader.gAddItem("120", "Chargenbeschreibung", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
			oHeader.gAddItem("100", "Erzeugungsdatum", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
			oHeader.gAddItem("100", "Produktionsdatum", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
			oHeader.gAddItem("100", "Verfallsdatum", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
			oHeader.gAddItem("130", "Lager", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			// Menge carries the sum printing style.
			oHeader.gAddItem("100", "Menge", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsRight, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SUM);
			oHeader.gAddItem("80", "ME", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "");
			oHeader.gAddItem("100", "Liefersperre", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);
			oHeader.gAddItem("250", "Sperrtext", dorrador.TalsaLor.Reporting.wfIRptInterface.PublicEnums.wfEnumAligns.wfEnumAlignsLeft, "", (int)wfIRptInterface.PublicEnums.wfEnumPrintingStyles.wfPRINTING_SMALL);

            // Adds attribute columns keyed on c.ChargeID and writes the matching SQL fragments
            // into the three fields that grsGetRptBody reads.
            Reporting.wfIRptInterface.ReportingTools.gAddAttributeColumns(oClientInfo, 2400, oHeader, true, "c.ChargeID", ref sAttrFields, ref sAttrTables, ref sAttrGroupFields);

			oHeader.gbTranslateDescriptions(oClientInfo);
			return oHeader;
		}

		/// <summary>
		/// Follows the same page, copy and per-row loop as the single-product body, without the
		/// status step.
		/// </summary>
		public Recordset grsGetRptBody(ClientInfo oClientInfo, string sParams, int lPage)
		{
			var rs = default(Recordset);
			var rsDetails = default(Recordset);
			var rsTemp = default(Recordset);
			int lPageSize = 0;
			string sText = null;
            string[] arrChargeFields = null;
            string[] arrChargeFieldsDesc = null;
            int i = 0;
			string sFields = null;
			string sTables = null;
			string sClause = null;
			string sOrder = null;
			string sGroup = null;
			decimal lQuantity = 0;

			//page size
			lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);

			//create sql
			sFields = "p.ProductID AS RptGroupValue,";
			sFields += "c.ChargeID AS EntityCharges,";
			sFields += "CAST(pv.VariantDesc AS VARCHAR(255)) AS VariantDesc,";
			sFields += "c.ChargeName,";
			sFields += "c.ChargeDescription,";
			sFields += "c.CreationDate,";
			sFields += "c.ProductionDate,";
			sFields += "c.ExpirationDate,";
			sFields += "w.WarehouseID AS EntityWarehouses,";
			sFields += "w.WarehouseDesc,";
			sFields += "sum(sw.WarehouseQuantity) as WarehouseQuantity,";
			sFields += "sw.WarehouseUnit,";
			sFields +=   "CASE c.DeliveryLock WHEN -1 THEN 'x' ELSE '' END, MIN(c.DeliveryLockText),";
			// sAttrFields is appended directly after HIDDENChargeID, so a non-empty fragment has
			// to bring its own leading comma.
			sFields += "c.ChargeID AS HIDDENChargeID" + sAttrFields;

			// Attribute tables are appended after the shared join from msTables.
			sTables = msTables(oClientInfo, sParams) + sAttrTables;

			// Also groups by ProductNumber and Matchcode, which are not selected.
			sGroup = "p.ProductID, p.ProductNumber, p.Matchcode, ";
			sGroup += "c.ChargeName,";
			sGroup += "c.ChargeDescription,";
			sGroup += "c.CreationDate,";
			sGroup += "c.ProductionDate,";
			sGroup += "c.ExpirationDate,";
			sGroup += "pv.VariantDesc,";
			sGroup += "w.WarehouseID ,";
			sGroup += "w.WarehouseDesc,";
			sGroup += "sw.WarehouseUnit,";
			// sAttrGroupFields is appended after c.ChargeID in the same way.
			sGroup += "c.DeliveryLock,c.ChargeID" + sAttrGroupFields;


			sClause = msGetClause(oClientInfo, sParams);

			sOrder = XmlFunctions.gsGetXMLText(sParams, "cboOrder", "");

			rs = DataMethods.grsGetDBRecordsetPage(oClientInfo, lPage, lPageSize, sFields, sTables, sClause, sGroup, sOrder, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);
			rsTemp = DataTools.grsCopyRecordset(rs);

			arrChargeFields = new string[] {
				"ChargeName",
				"ChargeDescription",
				"ChargeMemo",
				"CreationDate",
				"ProductionDate",
				"ExpirationDate"
			};
			arrChargeFieldsDesc = new string[] {
				"Name",
				"Beschreibung",
				"Memo",
				"Erzeugungsdatum",
				"Produktionsdatum",
				"Verfallsdatum"
			};
			Dictionary.gbTranslateArray(oClientInfo, ref arrChargeFieldsDesc);
			while (!rsTemp.EOF) {
				if (XmlFunctions.gsGetXMLText(sParams, "chkShowDetails", "") == "-1") {
					// Only with chkShowDetails "-1": each row queries tdCharges by its
					// HIDDENChargeID, and every field with text is added to VariantDesc as a <BR>
					// line with its translated label.
					rsDetails = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT * FROM tdCharges WHERE ChargeID = " + rsTemp.get_Fields("HIDDENChargeID").lValue.ToString());
                    var loopTo = BasicFunctions.UBound(arrChargeFields);
					for (i = 0; i <= loopTo; i++) {
						if (Extensions.bIsNotNullOrEmpty(rsDetails.get_Fields(arrChargeFields[i]).sValue) && !DataTypeFunctions.IsDBNull(rsDetails.get_Fields(arrChargeFields[i]).Value)) {
							sText = "<BR>" + StringFunctions.vbCrLf() + arrChargeFieldsDesc[i] + ": " + rsDetails.get_Fields(arrChargeFields[i]).sValue;
							rsTemp.get_Fields("VariantDesc").Value = rsTemp.get_Fields("VariantDesc").sValue + sText;
						}
					}
				}

                //translate unit
                dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, rsTemp.get_Item("WarehouseQuantity").cValue, rsTemp.get_Item("WarehouseUnit").sValue, rsTemp.get_Item("RptGroupValue").lValue, ref lQuantity);
                // The converted quantity replaces the summed one; no status is derived from it
                // here.
                rsTemp.get_Item("WarehouseQuantity").Value = lQuantity;

				rsTemp.MoveNext();

			}

			return rsTemp;
		}
		
		public wfIRptInterface.clsRptFooter goGetRptFooter(ClientInfo oClientInfo, string sParams, ref string sRepeatParam)
		{
			return null;
		}

		/// <summary>
		/// Counts rows of the shared join and clause without grouping or attribute tables, and
		/// without the charge-dimension check of the single-product report.
		/// </summary>
		public int glGetRptPageCount(ClientInfo oClientInfo, string sParams, ref string sInfoText)
		{
			int lRecordCount = 0;
			int lPageSize = 0;
            string sTables = null;
			string sClause = null;

			//sql
			sTables = " tdCharges As c";
			sTables = msTables(oClientInfo, sParams);
			sClause = msGetClause(oClientInfo, sParams);

			//count lines
			lRecordCount = DataMethods.glGetDBCount(oClientInfo, sTables, sClause, "*", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceMaster);

			if (lRecordCount > 0) {
				lPageSize = Settings.glGetPageSize(oClientInfo, Sys.Main.PublicEnums.wfEnumPageSize.wfPageSizeReporting);
				// Example: 21 rows with a page size of 10 give 20 / 10 + 1 = 3 pages.
				return (lRecordCount - 1) / lPageSize + 1;
			} else {
				return 0;
			}
		}

		public wfIRptInterface.clsRptFooter goGetRptGroupFooter(ClientInfo oClientInfo, string sParams, object vntGroupValue)
		{
			return null;
		}


		//--------------------------------------------------------------------
		// private methods                                                  --
		//--------------------------------------------------------------------

		private string msTables(ClientInfo oClientInfo, string sParams)
		{
			// Joins charges to product dimension combinations of a charge dimension type, with
			// stock, warehouses and variants left-joined so charges without stock still appear.
			var functionReturnValue = default(string);
			functionReturnValue = " tdCharges As c inner join tdProducts as p on c.ProductID = p.ProductID inner join tdProductDimensions as pd on pd.ProductID = p.ProductID inner JOIN tdDimensionCombinations as dc";
			functionReturnValue = functionReturnValue + "     INNER JOIN tdDimensions d";
			functionReturnValue = functionReturnValue + "         INNER JOIN tdDimensionTypes dt ON d.DimensionType = dt.DimensionTypeID  AND (dt.IsCharge = -1)";
			functionReturnValue = functionReturnValue + "     ON dc.DimensionID = d.DimensionID";
			functionReturnValue = functionReturnValue + " ON DimensionValueID=c.ChargeID and dc.DimensionID = pd.DimensionID";
			functionReturnValue = functionReturnValue + " left join tdStockMain as sm";
			functionReturnValue = functionReturnValue + "     left join tdStockWarehouses as sw on sw.StockMainID = sm.StockMainID";
			functionReturnValue = functionReturnValue + "     left join tdWarehouses as w on sw.WarehouseID = w.WarehouseID";
			functionReturnValue = functionReturnValue + " on sm.ProductID=p.ProductID and dc.VariantID = sw.VariantID";
			functionReturnValue = functionReturnValue + " left JOIN tdProductVariants as pv ON pd.ProductID = pv.ProductID  and pv.VariantID = dc.Variantid";
			return functionReturnValue;
		}

		/// <summary>
		/// Builds the WHERE condition from sParams by joining each filter with AND through
		/// gsClauseAnd.
		/// </summary>
		private string msGetClause(ClientInfo oClientInfo, string sParams)
		{
			var functionReturnValue = "";
			string sSubClause = null;
			string sValue = null;
			string sProducts = null;
			//Lager
			sSubClause = "txtWarehouseFromExt:w.WarehouseDesc>='$1';txtWarehouseToExt:w.WarehouseDesc<='$1';txtProductFromExt:p.ProductNumber>='$1';txtProductToExt:p.ProductNumber<='$1';";
			// Adds the charge number range to the warehouse and product number ranges.
			sSubClause = sSubClause + "txtChargeFrom:c.ChargeNumber>='$1';txtChargeTo:c.ChargeNumber<='$1';";
			functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, XmlFunctions.gsBuildClauseFromXML(sSubClause, sParams));
		
			//produktgruppe
			sValue = dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "cboProductGroup", "");
			if (Extensions.bIsNotNullOrEmpty(sValue)) {
				// An empty chkSubGroups means an exact product group match.
				if (Extensions.bIsNullOrEmpty(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkSubGroups", ""))) {
					functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, "p.ProductGroup=" + sValue.gs2Sql());
				} else {
					// Otherwise reads the group's ProductGroupTree and matches every group whose
					// tree value starts with it. If that lookup returns nothing, it falls back to
					// the exact match.
					sProducts = DataMethods.gsGetDBValue(oClientInfo, "ProductGroupTree", "tdProductGroups", "ProductGroupName=" + sValue.gs2Sql());
					if (Extensions.bIsNotNullOrEmpty(sProducts)) {
						functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, "p.ProductGroup IN (SELECT ProductGroupName FROM tdProductGroups WHERE ProductGroupTree LIKE " + (sProducts + "%").gs2Sql() + ")");
					} else {
						functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, "p.ProductGroup=" + sValue.gs2Sql());
					}
				}
			}
		
			//only with stock
			if (DataTypeFunctions.gbCBool(dorrador.Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "chkOnlyWithStock", ""))) {
				// When chkOnlyWithStock reads as true, only rows where the stock join found a
				// tdStockMain record are kept.
				functionReturnValue = functionReturnValue.gsClauseAnd("sm.ProductID IS NOT NULL");
			}
		
			//datensatzrechte
			sValue = dorrador.Sys.Permissions.EntityPermissions.gsGetEntityPermissionClause(oClientInfo, "Products");
			if (Extensions.bIsNotNullOrEmpty(sValue)) {
				// The permission clause refers to tdProducts, so its prefix is rewritten to the
				// alias p used in the join.
				sValue = StringFunctions.Replace(sValue, "tdProducts.", "p.", false);
				functionReturnValue = DataTools.gsClauseAnd(functionReturnValue, sValue);
			}
		
			// With no filter at all, the condition becomes " 1=1 " instead of an empty string.
			if (Extensions.bIsNullOrEmpty(functionReturnValue))
				functionReturnValue = " 1=1 ";
			return functionReturnValue;
		}
	}
}
#endregion
