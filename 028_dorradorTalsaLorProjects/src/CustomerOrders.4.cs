/*
 * Turns recorded hiring-time rows into sales orders for one customer and returns a CustomerOrder
 * entry for each order it reports. A first pass walks the customer's non-project sales orders
 * whose positions have time rows under entity 3100. It builds a new order from each, prices and
 * texts its positions from the summed time, adds optional add-ons, records a tdHRMOrders link and
 * flags the time rows. A second pass groups the time rows booked on the customer under lEntityID
 * into one fresh order and saves, links and flags it the same way. Before-events let hooks rewrite
 * the SQL pieces, and after-events fire for each reported order.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;

using dorrador.TalsaLor.Base.ProductUnits;

using dorrador.TalsaLor.Sales.Orders;

using dorrador.TalsaLor.Sales.Prices;

using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Projects
{
	public partial class CustomerOrders
	{
		/// <summary>
		/// lMode 0 restricts every time query to rows not yet calculated; any other value adds no
		/// such filter. On any exception the list is replaced by a single entry with id 0 and the
		/// message. Entries gathered before the failure are then dropped from the result, even
		/// though their database writes have already run.
		/// </summary>
		private static List<CustomerOrder> moCreateCustomerOrder(ClientInfo oClientInfo, int lCustomerID, DateTime dtStartDate, DateTime dtEndDate, int lEntityID, int lSalesOrderTypeID, int lMode, bool bSplitIntoActivities, bool bCalculateAddOns, bool bSplitIntoResources2, bool bGroupAddOns, string sAddOnGroupDesc, bool bSetCustomerDivision, bool bShowNonCostPositions)
		{
			// A null or empty group label falls back to a fixed default, which msGetAddOnGroupDesc
			// and the second pass's closing sum position then receive.
			if (string.IsNullOrEmpty(sAddOnGroupDesc)) {
				sAddOnGroupDesc = "Zulagen";
			}
			
			// Holds the id returned by the latest order save; the first pass's after-event and
			// result entry depend on it being above zero.
			int lMessageID = 0;
			int lProductID = 0;
			string sSQL = null;
			string sWhere = null;
			Recordset RS = null;
			Recordset RS2 = null;
			Recordset RS3 = null;
			string sTimeTypeTable = null;
			string sTimeTypeColumn = null;
			string sGroupBy = null;
			string sString = null;
			SalesOrder oOrder = null;
			SalesOrderPos oPos = null;
			string sResources = null;
			int lHRMOrderID = 0;
			Recordset RS_AddOns = null;
			string sUnit = null;
			string sShiftUnit = null;
			decimal dNewQuantity = 0.0M;
			int lCostCenter = 0;
			// Set once any position of the current first-pass order finds time rows. It decides
			// whether that order gets its final save, and it is reset after each order.
			bool bPosAdded = false;
			
			List<CustomerOrder> mlCreateCustomerOrder = new List<CustomerOrder>();
			
			// The unit the time amounts are recorded in. When non-empty, it is the source unit for
			// gbConvertUnitToUnit and is appended to the hour figures in position texts. When
			// empty, the sums are taken as quantities unchanged.
			sShiftUnit = GeneralProperties.gsGetGeneralProperty(oClientInfo, "timeinput_base_unit", (object) "");
			
			// A copy of the resource flag that is never reassigned, so both names hold the same
			// value throughout; both are passed on to msGetPosText.
			bool bSplitIntoResources = bSplitIntoResources2;
			// The first-pass filter covers non-project orders of this customer, time rows of
			// entity 3100 with IsRunning=2, and only cost rows unless bShowNonCostPositions is
			// set. Either date bound is skipped when it equals dtNull.
			try {
				//Leistungs/Lohnrelevant
				sWhere = " tdSalesOrders.ProjectID=0 AND tdSalesOrders.CustomerID = " + lCustomerID.ToString() + " AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID =3100" + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
				// Mode 0 limits the query to rows whose IsCalculated is null or 0. Mode 1, and any
				// other value since there is no default case, leaves the filter unchanged. The
				// same switch repeats for every clause below.
				switch (lMode) {
					case 0:
						sWhere = sWhere + " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
						break;
					case 1:
						break;
				}
				// Hooks on ProjectCustomerOrders/CreateCustomerOrder receive the clause in the
				// Clause property and may replace it; the query below uses whatever they leave
				// there.
				DynamicObject oFunctionInput = new DynamicObject();
				oFunctionInput.set_Prop("Clause", sWhere);
				SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ProjectCustomerOrders", "CreateCustomerOrder", "", oFunctionInput);
				sWhere = oFunctionInput.get_sProp("Clause");
				
				// The query groups by order and time price, so each result row is one source order
				// with one distinct price. A source order whose time rows carry two different
				// prices yields two rows and therefore two new orders.
				sSQL = " SELECT tdSalesOrders.OrderID, tdSalesOrders.OrderNumber, tdHiringTimes.Price FROM tdSalesOrders join tdSalesOrderPos " + " ON  tdSalesOrders.OrderID = tdSalesOrderPos.OrderID " + " JOIN tdHiringTimes ON tdHiringTimes.RecordID =tdSalesOrderPos.OrderPosID  " + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID" + " LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID" + " WHERE " + sWhere + " GROUP BY tdSalesOrders.OrderID,tdSalesOrders.OrderNumber,tdHiringTimes.Price";
				
				RS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
				
				// With no rows the whole first pass is skipped and lMessageID stays 0, so no
				// first-pass result is reported.
				if (!RS.EOF) {
					
					
					while (!RS.EOF) {
						//Auftrag
						oOrder = SalesOrderMethods2.goCreateSalesOrder(oClientInfo, lSalesOrderTypeID, RS.get_Item("OrderID").sValue, lCustomerID, true);
						// The order is saved before the link row is written; the insert below
						// reads oOrder.lOrderID after this save.
						SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder, false);
						
						//Projektzeitdaten auf Auftrag
						lHRMOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMOrders");
						// The placeholders are filled one by one: $1$ is the next tdHRMOrders id
						// and $2$ a fixed -1. $3$ to $5$ are the session's period, booking date
						// and user, $6$ the order id, $7$ a fixed 1100 and $8$ the customer id.
						// The same id is later stored on the time rows as HRMOrderID.
						sSQL = "INSERT tdHRMOrders (EntryID,HiringID,Period,CreationDate,CreationUser,OrderID, EntityID, RecordID) " + " VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$) ";
						sSQL = StringFunctions.Replace(sSQL, "$1$", lHRMOrderID);
						sSQL = StringFunctions.Replace(sSQL, "$2$", "-1");
						sSQL = StringFunctions.Replace(sSQL, "$3$", oClientInfo.oClientProperties.lCurrentPeriod);
						sSQL = StringFunctions.Replace(sSQL, "$4$", DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate));
						sSQL = StringFunctions.Replace(sSQL, "$5$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
						sSQL = StringFunctions.Replace(sSQL, "$6$", oOrder.lOrderID);
						sSQL = StringFunctions.Replace(sSQL, "$7$", "1100");
						sSQL = StringFunctions.Replace(sSQL, "$8$", lCustomerID);
						DataMethods2.glDBExecute(oClientInfo, sSQL);
						
						
						//Positionen durchlaufen
						int lPosCount = oOrder.Positions.lCount();
						// The count is taken once before the loop, so add-on, title and sum
						// positions appended inside it are not visited again.
						for (int i = 0; i <= lPosCount - 1; i++) {
							oPos = oOrder.Positions.get_oItem(i);
							// A position is matched to its time rows through ReferencePosID
							// against tdHiringTimes.RecordID, the same link the first query used.
							// This clause stays in sWhere for the RS5 and RS3 queries further
							// down, until the add-on step overwrites it.
							sWhere = " tdHiringTimes.RecordID = " + oPos.oMember.get_lProp("ReferencePosID", 0).ToString() + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + " AND tdHiringTimes.EntityID =3100 AND tdHiringTimes.IsRunning=2 ";
							switch (lMode) {
								case 0:
									sWhere = sWhere + " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
									break;
								case 1:
									break;
							}
							// Returns one row per time type, product, price, date, start and end
							// time, and activity, with the amounts summed in WorkingTimeSum.
							sSQL = " SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID, SUM(Amount) as WorkingTimeSum,Price,WorkingDate " + " , StartTime, EndTime, tdHiringTimes.ActivityID FROM tdHiringTimes " + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID" + " LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhere + " Group BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID, Price, WorkingDate, StartTime, EndTime, tdHiringTimes.ActivityID ";
							
							RS2 = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
							
							// Without matching rows the position is only flagged PosDeleted = -1
							// and gets neither price nor text. The add-on and marking steps below
							// still run for it.
							if (RS2.EOF) {
								oPos.oMember.set_Prop("PosDeleted", -1);
							} else {
								
								//Position nur bearbeiten, wenn Datensatz vorhanden
								bPosAdded = true;
								// Only the first RS2 row supplies the product and, below, the sum
								// used for price and quantity; RS2 is never advanced.
								lProductID = RS2.get_Item("ProductID").lValue;
								string sTUnit = null;
								// sTUnit is the base unit of the position's own product, looked up
								// by the position's ProductID rather than the time row's product.
								sTUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + oPos.oMember.get_sProp("ProductID", ""));
								string sTempunit = null;
								sTempunit = DataTypeFunctions.gsCStr(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "timeinput_overall_unit", (object) null, 0, 0));
								
								// When that base unit equals the configured overall time unit, the
								// position is billed as quantity 1 with the whole amount in the
								// price. Otherwise the else branch converts the hours into the
								// position's unit as quantity and leaves the price untouched.
								if (sTUnit == sTempunit) {
									decimal cRate = 0.0M;
									// The null test reads the Price column of the outer RS row.
									// Only when it is null is a rate looked up through
									// gcGetProductPrice, using this customer, product and summed
									// amount with the order's currency, price type and taxation at
									// the session booking date.
									if (DataTypeFunctions.IsDBNull(RS.get_Item("Price").Value)) {
										int bPriceInBaseUnit = 2;
										cRate = SalesPrices.gcGetProductPrice(oClientInfo, lCustomerID, lProductID, RS2.get_Item("WorkingTimeSum").cValue, oOrder.oMember.get_sProp("CurrUnit", ""), oOrder.oMember.get_bProp("PriceType", false), oClientInfo.oClientProperties.dtBookingDate, oOrder.oMember.get_lProp("Taxation", 0), ref bPriceInBaseUnit, 0.0, sShiftUnit, -1);
									} else {
										cRate = RS.get_Item("Price").cValue;
									}
									
									// The rate becomes a total: a rate of 60 and a WorkingTimeSum
									// of 7.5 give a price of 450 for the single unit set next.
									cRate = cRate * RS2.get_Item("WorkingTimeSum").cValue;
									
									//Mengen einsetzen
									oPos.oMember.set_Prop("Quantity", 1);
									
									
									//nach Aktivitaeten aufsplitten
									if (bSplitIntoActivities) {
										// Re-reads the same time rows grouped by activity, and
										// also by resource and working date when splitting by
										// resources, so each group can add its own heading and
										// detail text to PosText.
										sSQL = "SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID,tdHiringTimeTypeActivities.ActivityID, SUM(Amount) as WorkingTimeSum " + BasicFunctions.IIf(bSplitIntoResources, ",tdHiringTimes.ResourceID,WorkingDate ", "") + " FROM tdHiringTimes " + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID" + " LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhere + BasicFunctions.IIf(bSplitIntoResources, " Group BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID,ResourceID,WorkingDate ", " Group BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID");
										
										Recordset RS5 = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
										
										
										while (!RS5.EOF) {
											// Appends the activity description in bold, preceded
											// by <br> only when PosText already has content, so
											// the first heading starts the text.
											oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + BasicFunctions.IIf(!string.IsNullOrEmpty(oPos.oMember.get_sProp("PosText", "")), "<br>", "") + "<b>" + DataMethods.gsGetDBValue(oClientInfo, "ProjectActivityDesc", "tdProjectActivities", "ProjectActivityID=" + RS5.get_Item("ActivityID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + "</b>");
											
											// In this branch the resource description, and the
											// date appended to it, precede the detail text and are
											// cut to 50 characters.
											if (bSplitIntoResources) {
												sResources = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + RS5.get_Item("ResourceID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
												
												DateTime sWorkingDate = DataTypeFunctions.dtNull;
												
												// Because bSplitIntoResources equals
												// bSplitIntoResources2, this block runs whenever the
												// enclosing one does. It appends the date after a
												// comma and passes it on to msGetPosText.
												if (bSplitIntoResources2) {
													if (sResources.Length > 0) {
														sResources = sResources + ", ";
													}
													sResources = sResources + RS5.get_Item("WorkingDate").sValue;
													
													sWorkingDate = RS5.get_Item("WorkingDate").dtValue;
												}
												
												if (!string.IsNullOrEmpty(sResources)) {
													oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":" + StringFunctions.Left(sResources, 50));
												}
												
												// Each group ends with the detail text from
												// msGetPosText and the rounded sum in brackets,
												// formatted with two decimals and followed by
												// sShiftUnit.
												oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":<br>" + msGetPosText(oClientInfo, false, oPos.oMember.get_lProp("ReferencePosID", 0), lMode, RS5.get_Item("TimeTypeID").lValue, RS5.get_Item("ActivityID").lValue, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 3100, RS5.get_Item("ResourceID").lValue, sWorkingDate, dtStartDate, dtEndDate) + "(" + DataTypeFunctions.gsFormatNumber(mcRoundFromTimeType(oClientInfo, RS5.get_Item("WorkingTimeSum").cValue, RS5.get_Item("TimeTypeID").lValue), 2) + sShiftUnit + ")");
												
											} else {
												string sPosText = null;
												// Without a resource split, the detail text is
												// fetched with resource 0 and no date. It is joined
												// with :<br> only if PosText is already non-empty.
												sPosText = msGetPosText(oClientInfo, false, oPos.oMember.get_lProp("ReferencePosID", 0), lMode, RS5.get_Item("TimeTypeID").lValue, RS5.get_Item("ActivityID").lValue, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 3100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate);
												if (!string.IsNullOrEmpty(sPosText)) {
													if (!string.IsNullOrEmpty(oPos.oMember.get_sProp("PosText", ""))) {
														oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":<br>");
													}
													oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + sPosText);
												}
											}
											
											
											RS5.MoveNext();
										}
										
									} else {
										string sPosText = null;
										// Without an activity split, a single detail text is
										// requested with time type and activity 0 and appended
										// after :<br> when text already exists.
										sPosText = msGetPosText(oClientInfo, false, oPos.oMember.get_lProp("ReferencePosID", 0), lMode, 0, 0, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 3100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate);
										if (!string.IsNullOrEmpty(sPosText)) {
											if (!string.IsNullOrEmpty(oPos.oMember.get_sProp("PosText", ""))) {
												sPosText = ":<br>" + sPosText;
											}
											oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + sPosText);
										}
										
									}
									
									
									//Preis am Produkt der Position einsetzen
									oPos.oMember.set_Prop("Price", cRate);
								} else {
									//ProduktID holen, Mengeneinheiten abgleichen. Wenn Zeiteinheiten gleich, dann Ohne Preisberechnung berechnen
									lProductID = RS2.get_Item("ProductID").lValue;
									
									// The target unit for the conversion is the unit already on
									// the position.
									sUnit = oPos.oMember.get_sProp("Unit", "");
									
									
									//Stundenzeiten evtl. runden
									if (DataTypeFunctions.gbCBool(GeneralProperties.gsGetGeneralProperty(oClientInfo, "timeinput_calculation_rounding", (object) "0", 0, 0)))
										RS2.get_Item("WorkingTimeSum").Value = mcRoundFromTimeType(oClientInfo, RS2.get_Item("WorkingTimeSum").cValue, RS2.get_Item("TimeTypeID").lValue);
									
									// When the rounding property is set, RS2's WorkingTimeSum
									// field is first overwritten with the rounded value, so the
									// conversion and ConsumeTimeBalance below both see the rounded
									// figure. With a base unit configured, the sum is converted
									// from it into the position unit via the ref argument
									// dNewQuantity; otherwise the sum is used directly.
									if (!string.IsNullOrEmpty(sShiftUnit))
										ProductUnit.gbConvertUnitToUnit(oClientInfo, RS2.get_Item("WorkingTimeSum").cValue, sShiftUnit, lProductID, ref dNewQuantity, "", sUnit);
									else
										dNewQuantity = RS2.get_Item("WorkingTimeSum").cValue;
									
									
									DateTime dDateFrom = DataTypeFunctions.dtNull;
									DateTime dDateTo = DataTypeFunctions.dtNull;
									// RS2 selects WorkingDate, so here both bounds are that date.
									// The WorkingDateStart/End fallback matches the column aliases
									// the second pass uses when it does not split by resources.
									if (RS2.Fields.get_bItemExists("WorkingDate")) {
										dDateFrom = RS2.get_Item("WorkingDate").dtValue;
										dDateTo = RS2.get_Item("WorkingDate").dtValue;
									} else {
										if (RS2.Fields.get_bItemExists("WorkingDateStart")) dDateFrom = RS2.get_Item("WorkingDateStart").dtValue;
										if (RS2.Fields.get_bItemExists("WorkingDateEnd")) dDateTo = RS2.get_Item("WorkingDateEnd").dtValue;
									}

									// Absent columns fall back to time type 0 and activity -1
									// before they are passed to ConsumeTimeBalance.
									int iTimeTypeID = 0;
									if (RS2.Fields.get_bItemExists("TimeTypeID"))
									{
										iTimeTypeID = RS2.get_Item("TimeTypeID").lValue;
									}

									int iActivityID = -1;
									if (RS2.Fields.get_bItemExists("ActivityID"))
									{
										iActivityID = RS2.get_Item("ActivityID").lValue;
									}

									// Called with 6 here and with 4 in the second pass. Its return
									// value is ignored in this pass, while the second pass
									// replaces oPos with it.
									ConsumeTimeBalance(oClientInfo, oOrder, oPos, dDateFrom, dDateTo, RS2.get_Item("WorkingTimeSum").cValue, 6,
									iTimeTypeID, iActivityID);
									
									
									// Quantity is set after ConsumeTimeBalance, so any Quantity
									// that call may write is overwritten with the converted
									// amount.
									oPos.oMember.set_Prop("Quantity", dNewQuantity);
									//Für Fremdleistungsbearbeitung: PosText so schreiben das Verweis auf Mitarbeiterauftrag wird (2013-09-09)
									oPos.oMember.set_Prop("PosText", dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, "geleistete Dienstleistung", oOrder.oMember.get_sProp("Language", "")) + "<br>" + dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, "siehe:", oOrder.oMember.get_sProp("Language", "")) + " " + RS.get_Item("OrderNumber").sValue);
									
									// PosText was just replaced, not appended to, and now points
									// to the source order's number. The position number is added
									// only when the order has more than one position and the
									// number is not empty.
									if (lPosCount > 1) {
										string sPosNumber = oPos.oMember.get_sProp("PosNumber", "");
										if (!string.IsNullOrEmpty(sPosNumber)) {
											oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ", Pos:" + sPosNumber);
										}
									}
									
									#region Bearbeitung von Schichtplanungen mit unterschiedlichen Arbeitszeiten Tag1 = 8h und Tag2=7h 2012-01-24
									
									//Nun die nach Aktivitäten aufsplitteten Stundensätze wieder zusammenrechnen
									//Damit hier auch nach Arbeitstag gesplittet wird und mit den (evtl. unterschiedlichen (Arbeitstag 1 = 8h, Arbeitstag 2 = 7h)Arbeitstagen) im Auftrag übereinstimmt
									//Wird dort auch nach jeweiligen Arbeitstagen gesplittet
									
									if (bSplitIntoActivities) {
										// Same grouping as the RS5 query above, but ordered by
										// WorkingDate when splitting by resources so the per-day
										// lines appear in date order.
										sSQL = "SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID,tdHiringTimeTypeActivities.ActivityID, SUM(Amount) as WorkingTimeSum " + BasicFunctions.IIf(bSplitIntoResources, ",ResourceID,WorkingDate ", "") + " FROM tdHiringTimes " + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID" + " LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimeTypes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " + " WHERE " + sWhere + BasicFunctions.IIf(bSplitIntoResources, " Group BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID,ResourceID,WorkingDate ", " Group BY tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID");
										//Sortierung nach WorkingDate
										if (bSplitIntoResources) sSQL = sSQL + "  ORDER BY WorkingDate";
										
										RS3 = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
										
										while (!RS3.EOF) {
											oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + BasicFunctions.IIf(!string.IsNullOrEmpty(oPos.oMember.get_sProp("PosText", "")), "<br>", "") + "<b>" + DataMethods.gsGetDBValue(oClientInfo, "ProjectActivityDesc", "tdProjectActivities", "ProjectActivityID=" + RS3.get_Item("ActivityID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + "</b>");
											
											if (bSplitIntoResources) {
												sResources = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + RS3.get_Item("ResourceID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
												
												DateTime sWorkingDate = DataTypeFunctions.dtNull;
												
												// WorkingDate is selected only when splitting by
												// resources, which always holds inside this branch;
												// the check still guards the date and the
												// comma-joined resource text.
												if (RS3.Fields.get_bItemExists("WorkingDate")) {
													sWorkingDate = RS3.get_Item("WorkingDate").dtValue;
													
													if (sResources.Length > 0) {
														sResources = sResources + ", ";
													}
													sResources = sResources + RS3.get_Item("WorkingDate").sValue;
												}
													
												// Unlike the RS5 loop, the colon and resource text
												// are appended even when the resource description is
												// empty.
												oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":" + StringFunctions.Left(sResources, 50));
												oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":<br>" + msGetPosText(oClientInfo, false, oPos.oMember.get_lProp("ReferencePosID", 0), lMode, RS3.get_Item("TimeTypeID").lValue, RS3.get_Item("ActivityID").lValue, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 3100, RS3.get_Item("ResourceID").lValue, sWorkingDate, dtStartDate, dtEndDate) + " (" + DataTypeFunctions.gsFormatNumber(mcRoundFromTimeType(oClientInfo, RS3.get_Item("WorkingTimeSum").cValue, RS3.get_Item("TimeTypeID").lValue), 2) + sShiftUnit + ")");
											} else {
												string sPosText = null;
												sPosText = msGetPosText(oClientInfo, false, oPos.oMember.get_lProp("ReferencePosID", 0), lMode, RS3.get_Item("TimeTypeID").lValue, RS3.get_Item("ActivityID").lValue, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 3100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate);
												if (!string.IsNullOrEmpty(sPosText)) {
													if (!string.IsNullOrEmpty(oPos.oMember.get_sProp("PosText", ""))) {
														sPosText = ":<br>" + sPosText;
													}
													oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + sPosText);
												}
											}
											
											RS3.MoveNext();
										}
									}
									
									#endregion
									
								}
								
							}
							
							//Zulagen durchlaufen
							if (bCalculateAddOns) {
								// Add-on positions are built for every position, including ones
								// flagged PosDeleted. Their clause drops the cost-row and date
								// filters and keeps only the position link, entity 3100, IsRunning
								// and the mode filter.
								SalesOrderPos oAddOnPos = null;
								sWhere = " tdHiringTimes.RecordID = " + oPos.oMember.get_lProp("ReferencePosID", 0).ToString() + " AND tdHiringTimes.EntityID =3100 AND tdHiringTimes.IsRunning=2 ";
								switch (lMode) {
									case 0:
										sWhere = sWhere + " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
										break;
									case 1:
										break;
								}
								
								sSQL = "SELECT tdHiringAddOns.ProductID as AddOnProduct,tdHiringTimeAddOns.EntryDesc AS AddOnEntryDesc, SUM(tdHiringTimeAddOns.Amount) AS AddOnAmount ,PriceNew" + BasicFunctions.IIf(bSplitIntoResources, ",tdHiringTimes.ResourceID,WorkingDate", "") + " FROM tdHiringTimes " + " JOIN tdHiringTimeAddOns ON tdHiringTimes.EntryID=tdHiringTimeAddOns.HiringTimeEntryID " + " JOIN tdHiringAddOns ON tdHiringTimeAddOns.AddOnID=tdHiringAddOns.AddOnID " + " JOIN tdProducts ON tdHiringAddOns.ProductID=tdProducts.ProductID " + " WHERE " + sWhere + " GROUP BY tdHiringAddOns.ProductID,tdHiringTimeAddOns.EntryDesc,PriceNew";
								
								// ResourceID and WorkingDate are selected only when splitting by
								// resources, so the GROUP BY must list them too. That is why they
								// are appended after the base GROUP BY text and before ORDER BY.
								if (bSplitIntoResources) {
									sSQL = sSQL + ",tdHiringTimes.ResourceID,WorkingDate";
									sSQL = sSQL + " ORDER BY WorkingDate";
								}
								
								RS_AddOns = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
								if (!RS_AddOns.EOF) {
									
									//Dummy-Position mit Zulagenbezeichnung einfuellen
									if (bGroupAddOns) {
										// With grouping on, a title position carrying the group
										// description opens the block. After the loop, a sum
										// position labelled with the translated add-on sum text
										// closes it.
										oAddOnPos = new SalesOrderPos();
										oAddOnPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
										oAddOnPos.oMember.set_Prop("Name1", StringFunctions.Left(msGetAddOnGroupDesc(oClientInfo, sAddOnGroupDesc, oOrder.oMember.get_sProp("Language", "")), 100));
										oOrder.Positions.bAdd(oAddOnPos);
									}
									
									while (!RS_AddOns.EOF) {
										
										oAddOnPos = new SalesOrderPos();
										oAddOnPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
										SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oAddOnPos, RS_AddOns.get_Item("AddOnProduct").lValue);
										oAddOnPos.oMember.set_Prop("Quantity", RS_AddOns.get_Item("AddOnAmount").dValue);
										// A non-zero PriceNew on the add-on sets the price
										// directly; zero falls back to gbRefreshProductPrice for
										// the product just set.
										if (RS_AddOns.get_Item("PriceNew").cValue != 0) {
											oAddOnPos.oMember.set_Prop("Price", RS_AddOns.get_Item("PriceNew").cValue);
										} else {
											SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oOrder, oAddOnPos);
										}
										
										if (bSplitIntoResources) {
											sResources = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + RS_AddOns.get_Item("ResourceID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
											// The working date is appended only when the resource
											// description is not empty. Name2 keeps at most 100
											// characters, and a cost center is set only when the
											// resource has one above zero.
											if (sResources.Length > 0 && RS_AddOns.Fields.get_bItemExists("WorkingDate")) {
												sResources = sResources + ", " + RS_AddOns.get_Item("WorkingDate").sValue;
											}
											
											oAddOnPos.oMember.set_Prop("Name2", StringFunctions.Left(sResources, 100));
											
											lCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdResources", "ResourceID=" + RS_AddOns.get_Item("ResourceID").lValue.ToString());
											if (lCostCenter > 0)
												oAddOnPos.oMember.set_Prop("CostCenter", lCostCenter);
										}
										
										oOrder.Positions.bAdd(oAddOnPos);
										
										RS_AddOns.MoveNext();
									}
									
									if (bGroupAddOns) {
										oAddOnPos = new SalesOrderPos();
										oAddOnPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos);
										oAddOnPos.oMember.set_Prop("Name1", dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, "Zulagensumme", oOrder.oMember.get_sProp("Language", "")));
										oOrder.Positions.bAdd(oAddOnPos);
									}
								}
							}
							
							//Projektzeitdaten kennzeichnen
							sWhere = " tdHiringTimes.RecordID = " + oPos.oMember.get_lProp("ReferencePosID", 0).ToString() + " AND ISNULL(tdHiringTimes.HRMOrderID,0)=0  AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID =3100 " + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
							sSQL = "UPDATE tdHiringTimes SET IsCalculated=-1,HRMOrderID= " + lHRMOrderID.ToString() + " WHERE " + sWhere;
							DataMethods2.glDBExecute(oClientInfo, sSQL);
						}
						//Ende For Schleife Auftragspositionen
						
						
						if (bPosAdded) {
							// Reset before the next source order so its save decision depends only
							// on its own positions. mAdaptPosText runs before the save so the
							// adjusted texts are what gets stored.
							bPosAdded = false;
							mAdaptPosText(oOrder);
							// The save is tried with the extra true argument first. A result of 0
							// triggers a second save without it and adds an information message.
							lMessageID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder, true);
							if (lMessageID == 0) {
								lMessageID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder);
								oClientInfo.oErrors.bAdd(0, "konnte nicht verarbeitet werden", "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation, 0);
							}
						}
						RS.MoveNext();
					}
					
					// Reached once after the loop: only the last order built, and the id from the
					// most recent save in the loop, are passed to the after-event and the result
					// list.
					if (lMessageID > 0) {
						
						DynamicObject oFunctionOutput = new DynamicObject();
						oFunctionOutput.set_Prop("SalesOrder", oOrder);
						oFunctionOutput.set_Prop("StartDate", dtStartDate);
						oFunctionOutput.set_Prop("EndDate", dtEndDate);
						oFunctionOutput.set_Prop("SplitIntoActivities", bSplitIntoActivities);
						oFunctionOutput.set_Prop("Mode", lMode);
						oFunctionOutput.set_Prop("CalculateAddOns", bCalculateAddOns);
						oFunctionOutput.set_Prop("SplitIntoResources", bSplitIntoResources);
						oFunctionOutput.set_Prop("GroupAddOns", bGroupAddOns);
						oFunctionOutput.set_Prop("SetCustomerDivision", bSetCustomerDivision);
						oFunctionOutput.set_Prop("ShowNonCostPositions", bShowNonCostPositions);

						SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProjectCustomerOrders", "CreateCustomerOrder", "", oFunctionOutput);
						mlCreateCustomerOrder.Add(new CustomerOrder(lMessageID, oOrder.oMember.get_sProp("Message", "")));
					}
					
					
				}
				
				
				
				// Second pass: ordering by WorkingDate matters only when resources are split,
				// because only then are individual dates grouped.
				string sOrderBy = string.Empty;
				if (bSplitIntoResources)
					sOrderBy = "  ORDER BY tdHiringTimes.WorkingDate";

				if (!bSplitIntoActivities)
				{
					// This clause matches time rows booked on the customer itself under lEntityID,
					// not on order positions as in the first pass.
					sWhere = " tdHiringTimes.RecordID = " + lCustomerID.ToString() + " AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID =" + lEntityID.ToString() + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
					switch (lMode)
					{
						case 0:
							sWhere += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
							break;
						case 1:
							break;
					}

					// Rows are grouped by time type, product and Calculation. With resources, each
					// resource and date forms its own row; otherwise MIN and MAX of WorkingDate
					// give the period as WorkingDateStart and WorkingDateEnd.
					sTimeTypeColumn = "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID,tdHiringTimeTypeActivities.Calculation, " + BasicFunctions.IIf(bSplitIntoResources, "ResourceID,WorkingDate,", "MIN(WorkingDate) AS WorkingDateStart,MAX(WorkingDate) AS WorkingDateEnd,") + " SUM(Amount) as WorkingTimeSum ";
					sTimeTypeTable = "tdHiringTimes LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID " +
													" LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " +
													" LEFT JOIN tdProjectActivities ON tdProjectActivities.ProjectActivityID=tdHiringTimeTypeActivities.ActivityID ";
					sGroupBy = BasicFunctions.IIf(bSplitIntoResources, "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID,tdHiringTimeTypeActivities.Calculation,ResourceID,WorkingDate", "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,ProductID,tdHiringTimeTypeActivities.Calculation");
				}
				else
				{
					sWhere = " tdHiringTimes.RecordID = " + lCustomerID.ToString() + " AND tdHiringTimes.EntityID =" + lEntityID.ToString() + " AND tdHiringTimes.IsRunning=2 " + BasicFunctions.IIf(bShowNonCostPositions, "", " AND tdHiringTimeTypeActivities.Calculation=-1") + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
					switch (lMode)
					{
						case 0:
							sWhere += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
							break;
						case 1:
							break;
					}
					// With the activity split, ActivityID joins the columns and the grouping, so
					// each time type, activity and product combination becomes its own row.
					sTimeTypeColumn = "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID," + BasicFunctions.IIf(bSplitIntoResources, "ResourceID,WorkingDate,", "MIN(WorkingDate) AS WorkingDateStart,MAX(WorkingDate) AS WorkingDateEnd,") + " SUM(Amount) as WorkingTimeSum ";
					sTimeTypeTable = "tdHiringTimes LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID " +
												" LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID " +
												" LEFT JOIN tdProjectActivities ON tdProjectActivities.ProjectActivityID=tdHiringTimeTypeActivities.ActivityID ";
					// Requiring the activity row's ActivityID to equal the time row's in WHERE
					// drops rows the LEFT JOIN left without an activity match, since NULL never
					// compares equal.
					sWhere = "tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID AND " + sWhere;
					sGroupBy = BasicFunctions.IIf(bSplitIntoResources, "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID,ResourceID,WorkingDate ", "tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypeActivities.Calculation,ProductID") + "";
				}
				// Adding Price to both the columns and the grouping gives each distinct time price
				// its own row and thus its own position.
				sTimeTypeColumn += ",tdHiringTimes.Price";
				sGroupBy += ",tdHiringTimes.Price";
				
				// Hooks on HiringTime/CreateCustomerOrderSQL may rewrite the columns, FROM, clause
				// and grouping. All four are read back, while the ORDER BY is appended outside
				// their reach.
				oFunctionInput = new DynamicObject();
				oFunctionInput.set_Prop("Columns", sTimeTypeColumn);
				oFunctionInput.set_Prop("From", sTimeTypeTable);
				oFunctionInput.set_Prop("Clause", sWhere);
				oFunctionInput.set_Prop("Group", sGroupBy);
				SysEvents.gbRaiseBeforeEventObject(oClientInfo, "HiringTime", "CreateCustomerOrderSQL", "", oFunctionInput);
				sTimeTypeColumn = oFunctionInput.get_sProp("Columns");
				sTimeTypeTable = oFunctionInput.get_sProp("From");
				sWhere = oFunctionInput.get_sProp("Clause");
				sGroupBy = oFunctionInput.get_sProp("Group");
				
				sSQL = "SELECT " + sTimeTypeColumn + " FROM " + sTimeTypeTable + " WHERE " + sWhere + " GROUP BY " + sGroupBy + sOrderBy;
				
				RS = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
				
				
				//neuer Auftrag
				oOrder = new SalesOrder();
				
				// Each failing setup step returns the list as it stands, which keeps any
				// first-pass entry already added.
				if (!oOrder.gbNew(oClientInfo)) {
					return mlCreateCustomerOrder;
				}
				
				//Vorgabedaten aufbereiten
				if (!oOrder.gbInitOrderType(oClientInfo, lSalesOrderTypeID)) return mlCreateCustomerOrder;
				if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oOrder, lCustomerID))
					return mlCreateCustomerOrder;


				//System-Eigenschaft: reference text
				if (string.IsNullOrEmpty(oOrder.oMember.get_sProp("ReferenceText", "")))
				{
					// A reference text is filled from the general property only when customer
					// setup left it empty.
					string sPropValue = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "PropertyName='HiringTimesCustomerSalesOrderReferenceText'", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					oOrder.oMember.set_Prop("ReferenceText", sPropValue);
				}
				
				
				
				// In this template, $1 becomes the resource description and $2 the working date.
				// CRLF is replaced before lone CR and LF, so a CR followed by LF yields one <br>
				// rather than two.
				string sTextTemplate = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "PropertyName='CustomerGroupTextTemplate'", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				sTextTemplate = sTextTemplate.Replace(StringFunctions.vbCrLf(), "<br>");
				sTextTemplate = sTextTemplate.Replace(StringFunctions.vbCr(), "<br>");
				sTextTemplate = sTextTemplate.Replace(StringFunctions.vbLf(), "<br>");
				
				while (!RS.EOF) {
					//2007-03-13 Projektzeitarten unterstuetzen verschiedene Einkaufsskalen
					//ProductID ermitteln und direkt den Auftrag befuellen (wenn für ungkieiche ProductIDs evtl. mehrere Positionen)
					//Feld Calculation: -1 --> Kostenpositisch; 0--> nicht abgerechnet (alle weiteren Werte, bisher verfügbarer Wert ist -2)
					oPos = new SalesOrderPos();
					
					// Rows without a product create no position and are only skipped.
					lProductID = RS.get_Item("ProductID").lValue;
					if (lProductID != 0) {
						// A non-zero sum becomes a product position. A zero sum becomes a text
						// position naming the time type as not charged, cut to 50 characters.
						if (RS.get_Item("WorkingTimeSum").dValue != 0) {
							//Position anlegen
							oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
							SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPos, lProductID);
							
							//Mengeneinheit
							sUnit = DataMethods.gsGetDBValue(oClientInfo, "CalcUnit", "tdHiringTimeTypes", "TimeTypeID=" + RS.get_Item("TimeTypeID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
							// The time type's CalcUnit, when set, becomes the position unit; it is
							// also the target unit of the conversion below.
							if (!string.IsNullOrEmpty(sUnit)) {
								SalesOrderPosMethods.gbSetProductUnit(oClientInfo, oOrder, oPos, sUnit);
							}
							
							//Stundenzeiten evtl. runden
							if (DataTypeFunctions.gbCBool(GeneralProperties.gsGetGeneralProperty(oClientInfo, "timeinput_calculation_rounding", (object) "0", 0, 0)))
								RS.get_Item("WorkingTimeSum").Value = mcRoundFromTimeType(oClientInfo, RS.get_Item("WorkingTimeSum").cValue, RS.get_Item("TimeTypeID").lValue);
							
							
							// Same rounding and conversion as in the first pass, applied to RS.
							// The resulting quantity is then priced by gbRefreshProductPrice.
							if (!string.IsNullOrEmpty(sShiftUnit))
								ProductUnit.gbConvertUnitToUnit(oClientInfo, RS.get_Item("WorkingTimeSum").cValue, sShiftUnit, lProductID, ref dNewQuantity, "", sUnit);
							else
								dNewQuantity = RS.get_Item("WorkingTimeSum").cValue;
							
							//Mengen einsetzen
							oPos.oMember.set_Prop("Quantity", dNewQuantity);
							
							//Preis berechnen
							SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oOrder, oPos);
							
							//Preis ueberschreiben, wenn beim HiringTime angegeben
							if (!DataTypeFunctions.IsDBNull(RS.get_Item("Price").Value)) {
								// A non-null Price on the time rows replaces the refreshed product
								// price.
								oPos.oMember.set_Prop("Price", RS.get_Item("Price").cValue);
							}
							
							
							// Zeile entspricht nicht Kalkulation
							if (bShowNonCostPositions) {
								// Only when non-cost rows are shown can a row's Calculation differ
								// from -1; such rows get a discount of 100.
								if (RS.get_Item("Calculation").lValue != -1) {
									oPos.oMember.set_Prop("Discount", 100);
								}
							}
							
							// The resource line is written only when splitting by resources and a
							// template exists; Name2 holds at most 100 characters.
							if (bSplitIntoResources && !string.IsNullOrEmpty(sTextTemplate)) {
								sResources = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + RS.get_Item("ResourceID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
								sString = sTextTemplate;
								
								sString = sString.Replace("$1", sResources);
								if (RS.Fields.get_bItemExists("WorkingDate")) sString = sString.Replace("$2", RS.get_Item("WorkingDate").sValue); else sString = sString.Replace("$2", string.Empty);
								
								oPos.oMember.set_Prop("Name2", StringFunctions.Left(sString, 100));
								
							}
						} else {
							//Position anlegen
							oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosText);
							oPos.oMember.set_Prop("Name1", StringFunctions.Left(RS.get_Item("TimeTypeDesc").sValue + ", " + dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, "ohne Berechnung", oOrder.oMember.get_sProp("Language", "")), 50));

							if (bSplitIntoResources && !string.IsNullOrEmpty(sTextTemplate))
							{
								sResources = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + RS.get_Item("ResourceID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
								sString = sTextTemplate;

								sString = sString.Replace("$1", sResources);
								if (RS.Fields.get_bItemExists("WorkingDate")) sString = sString.Replace("$2", RS.get_Item("WorkingDate").sValue); else sString = sString.Replace("$2", string.Empty);

								oPos.oMember.set_Prop("Name2", StringFunctions.Left(sString, 100));

							}



						}
						
						
						//nach Aktivitaeten aufsplitten
						if (bSplitIntoActivities) {
							// PosText starts with the translated activity description, replacing
							// anything set before, and then gets the detail text. Unlike the first
							// pass, the customer id and 1100 are passed as record and entity.
							sString = DataMethods.gsGetDBValue(oClientInfo, "ProjectActivityDesc", "tdProjectActivities", "ProjectActivityID=" + RS.get_Item("ActivityID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
							
							oPos.oMember.set_Prop("PosText", dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, sString, oOrder.oMember.get_sProp("Language", "")));
							
							
							if (bSplitIntoResources) {
								oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":<br>" + msGetPosText(oClientInfo, false, lCustomerID, lMode, RS.get_Item("TimeTypeID").lValue, RS.get_Item("ActivityID").lValue, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 1100, RS.get_Item("ResourceID").lValue, RS.get_Item("WorkingDate").dtValue, dtStartDate, dtEndDate));
							} else {
								oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":<br>" + msGetPosText(oClientInfo, false, lCustomerID, lMode, RS.get_Item("TimeTypeID").lValue, RS.get_Item("ActivityID").lValue, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 1100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate));
							}
							
							
						} else {
							string sPosText = string.Empty;
							int m = lMode;
							if (bShowNonCostPositions)
							{
								// With non-cost rows shown, the row's Calculation is folded into
								// the mode passed to msGetPosText. For lMode 0, Calculation -1
								// gives 10, 0 gives 20 and -2 gives 0.
								m += 10 * (2 + RS.get_Item("Calculation").lValue);
							}
							if (bSplitIntoResources)
								sPosText = msGetPosText(oClientInfo, false, lCustomerID, m, RS.get_Item("TimeTypeID").lValue, 0, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 1100, RS.get_Item("ResourceID").lValue, RS.get_Item("WorkingDate").dtValue, dtStartDate, dtEndDate);
							else
								sPosText = msGetPosText(oClientInfo, false, lCustomerID, m, RS.get_Item("TimeTypeID").lValue, 0, "", "", "", "", bSplitIntoActivities, bSplitIntoResources, bSplitIntoResources2, 1100, 0, DataTypeFunctions.dtNull, dtStartDate, dtEndDate);
							if (!string.IsNullOrEmpty(sPosText)) {
								if (!string.IsNullOrEmpty(oPos.oMember.get_sProp("PosText", "")))
									oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + ":<br>");
								oPos.oMember.set_Prop("PosText", oPos.oMember.get_sProp("PosText", "") + sPosText);
							}
						}
						
						//Stunden vom Zeitsaldo abziehen (Variablenresourcen)
						
						DateTime dDateFrom = DataTypeFunctions.dtNull;
						// A resource split supplies a single WorkingDate; otherwise the MIN/MAX
						// aliases give the range passed to ConsumeTimeBalance.
						DateTime dDateTo = DataTypeFunctions.dtNull;
						if (RS.Fields.get_bItemExists("WorkingDate")) {
							dDateFrom = RS.get_Item("WorkingDate").dtValue;
							dDateTo = RS.get_Item("WorkingDate").dtValue;
						}
						else {
							if (RS.Fields.get_bItemExists("WorkingDateStart")) dDateFrom = RS.get_Item("WorkingDateStart").dtValue;
							if (RS.Fields.get_bItemExists("WorkingDateEnd")) dDateTo = RS.get_Item("WorkingDateEnd").dtValue;
						}

						int iTimeTypeID = 0;
						if (RS.Fields.get_bItemExists("TimeTypeID"))
						{
							iTimeTypeID = RS.get_Item("TimeTypeID").lValue;
						}

						int iActivityID = -1;
						if (RS.Fields.get_bItemExists("ActivityID"))
						{
							iActivityID = RS.get_Item("ActivityID").lValue;
						}

						// The position returned here replaces oPos, and the hook below may replace
						// it again; whatever comes back from the event is the object added to the
						// order.
						oPos = ConsumeTimeBalance(oClientInfo, oOrder, oPos, dDateFrom, dDateTo, RS.get_Item("WorkingTimeSum").cValue, 4,
						iTimeTypeID, iActivityID);
						
						
						
						// The hook receives the open recordset positioned on the current row, so
						// it can read this group's columns. Moving it would also move the loop,
						// which advances the same RS.
						oFunctionInput = new DynamicObject();
						oFunctionInput.set_Prop("SalesOrder", oOrder);
						oFunctionInput.set_Prop("SalesOrderPos", oPos);
						oFunctionInput.set_Prop("SplitIntoResources", bSplitIntoResources);
						oFunctionInput.set_Prop("EntityID", 1100);
						oFunctionInput.set_Prop("RecordID", lCustomerID);
						oFunctionInput.set_Prop("Mode", lMode);
						oFunctionInput.set_Prop("RS", RS);

						SysEvents.gbRaiseBeforeEventObject(oClientInfo, "HiringTime", "AddSalesOrderPos", "", oFunctionInput);
						oPos = (SalesOrderPos) oFunctionInput.get_oProp("SalesOrderPos");
						
						
						oOrder.Positions.bAdd(oPos);
						
						
						// Any exception from the cost-center lookup is swallowed, so a failed
						// lookup leaves the position without a cost center instead of ending the
						// method.
						if (bSplitIntoResources) {
							try {
								lCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdResources", "ResourceID=" + RS.get_Item("ResourceID").lValue.ToString());
								if (lCostCenter > 0)
									oPos.oMember.set_Prop("CostCenter", lCostCenter);
							} catch { }
						}
					}
					
					RS.MoveNext();
				}
				
				
				// Second-pass add-ons use the customer clause without the cost-row filter. Unlike
				// the first pass, each add-on position also gets its entry description as PosText.
				if (bCalculateAddOns) {
					sWhere = " tdHiringTimes.RecordID = " + lCustomerID.ToString() + " AND tdHiringTimes.IsRunning=2 AND tdHiringTimes.EntityID =" + lEntityID.ToString() + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
					switch (lMode) {
						case 0:
							sWhere = sWhere + " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
							break;
						case 1:
							break;
					}
					
					sSQL = "SELECT tdHiringAddOns.ProductID as AddOnProduct,tdHiringTimeAddOns.EntryDesc AS AddOnEntryDesc, SUM(tdHiringTimeAddOns.Amount) AS AddOnAmount ,PriceNew " + BasicFunctions.IIf(bSplitIntoResources, ",tdHiringTimes.ResourceID,WorkingDate", "") + " FROM tdHiringTimes " + " JOIN tdHiringTimeAddOns ON tdHiringTimes.EntryID=tdHiringTimeAddOns.HiringTimeEntryID " + " JOIN tdHiringAddOns ON tdHiringTimeAddOns.AddOnID=tdHiringAddOns.AddOnID " + " JOIN tdProducts ON tdHiringAddOns.ProductID=tdProducts.ProductID " + " WHERE " + sWhere + " Group BY tdHiringAddOns.ProductID,tdHiringTimeAddOns.EntryDesc,PriceNew";
					
					// As in the first pass, the resource columns are appended to the GROUP BY so
					// they match the SELECT list, followed by the date ordering.
					if (bSplitIntoResources) {
						sSQL = sSQL + ",tdHiringTimes.ResourceID,WorkingDate";
						sSQL = sSQL + " ORDER BY WorkingDate";
					}
					
					RS_AddOns = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);
					
					if (!RS_AddOns.EOF) {
						//Dummy-Position mit Zulagenbezeichnung einfuellen
						if (bGroupAddOns) {
							oPos = new SalesOrderPos();
							oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
							oPos.oMember.set_Prop("Name1", StringFunctions.Left(msGetAddOnGroupDesc(oClientInfo, sAddOnGroupDesc, oOrder.oMember.get_sProp("Language", "")), 100));
							oOrder.Positions.bAdd(oPos);
						}
						
						while (!RS_AddOns.EOF) {

							oPos = new SalesOrderPos();
							oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
							SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPos, RS_AddOns.get_Item("AddOnProduct").lValue);
							oPos.oMember.set_Prop("Quantity", RS_AddOns.get_Item("AddOnAmount").dValue);
							if (RS_AddOns.get_Item("PriceNew").cValue != 0) {
								oPos.oMember.set_Prop("Price", RS_AddOns.get_Item("PriceNew").cValue);
							} else {
								SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oOrder, oPos);
							}
							oPos.oMember.set_Prop("PosText", RS_AddOns.get_Item("AddOnEntryDesc").sValue);
							
							if (bSplitIntoResources) {
								// The template is applied even when empty, in which case Name2
								// ends empty. WorkingDate is read directly because it is selected
								// whenever resources are split.
								sResources = DataMethods.gsGetDBValue(oClientInfo, "ResourceDesc", "tdResources", "ResourceID=" + RS_AddOns.get_Item("ResourceID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
								string sWorkingDate = RS_AddOns.get_Item("WorkingDate").sValue;
								sString = sTextTemplate;
								sString = sString.Replace("$1", sResources);
								sString = sString.Replace("$2", sWorkingDate);
								
								oPos.oMember.set_Prop("Name2", StringFunctions.Left(sString, 100));
								
								lCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdResources", "ResourceID=" + RS_AddOns.get_Item("ResourceID").lValue.ToString());
								if (lCostCenter > 0)
									oPos.oMember.set_Prop("CostCenter", lCostCenter);
							}
								
								
							
							oOrder.Positions.bAdd(oPos);
							
							RS_AddOns.MoveNext();
						}
						
						if (bGroupAddOns) {
							oPos = new SalesOrderPos();
							//partielle Summer einfuegen
							oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos);
							
							// The closing sum position is named with the raw group description,
							// whereas the first pass uses the translated sum label.
							oPos.oMember.set_Prop("Name1", StringFunctions.Left(sAddOnGroupDesc, 100));
							oOrder.Positions.bAdd(oPos);
						}
						
					}
				}
				
				// Positions are renumbered once all of them, add-ons included, are in place.
				SalesOrderMethods.gbRenumberPos(oClientInfo, oOrder);
				
				if (bSetCustomerDivision) {
					// When the customer has a division above zero, the order is saved to obtain an
					// id and DivisionNr is set on the object. The stored row is then updated
					// directly as well.
					int lCustomerDivisionID = DataMethods.glGetDBValue(oClientInfo, "Division", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
					if (lCustomerDivisionID > 0) {
						lMessageID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder);
						oOrder.oMember.set_Prop("DivisionNr", lCustomerDivisionID);
						if (lMessageID > 0)
							DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrders", "DivisionNr=" + lCustomerDivisionID.ToString(), "OrderID=" + lMessageID.ToString());
					}
				}
				
				// Same two-step save as in the first pass. An exception in the retry is logged
				// with the customer number and leaves lMessageID as it was.
				mAdaptPosText(oOrder);
				lMessageID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder, true);
				if (lMessageID == 0) {
					try {
						lMessageID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder);
					} catch {
						oClientInfo.LogSysEvent("order could not be saved, customer number :" + oOrder.oMember.get_sProp("CustomerNumber", ""));
					}
				}
				
				//keine Positon dann Auftrag lχschen
				if (oOrder.Positions.lCount() == 0) {
					// An order without positions is deleted using whatever id the save returned,
					// which can be 0.
					SalesOrderMethodsT.gbDeleteSalesOrder(oClientInfo, lMessageID);
				}
				
				// Linking and flagging happen only for an order that was saved and has positions.
				// The link row records lEntityID and the saved id.
				if (lMessageID > 0 && oOrder.Positions.lCount() > 0) {
					
					DynamicObject oFunctionOutput = new DynamicObject();
					oFunctionOutput.set_Prop("SalesOrder", oOrder);
					oFunctionOutput.set_Prop("StartDate", dtStartDate);
					oFunctionOutput.set_Prop("EndDate", dtEndDate);
					oFunctionOutput.set_Prop("SplitIntoActivities", bSplitIntoActivities);
					oFunctionOutput.set_Prop("Mode", lMode);
					oFunctionOutput.set_Prop("CalculateAddOns", bCalculateAddOns);
					oFunctionOutput.set_Prop("SplitIntoResources", bSplitIntoResources);
					oFunctionOutput.set_Prop("GroupAddOns", bGroupAddOns);
					oFunctionOutput.set_Prop("SetCustomerDivision", bSetCustomerDivision);
					oFunctionOutput.set_Prop("ShowNonCostPositions", bShowNonCostPositions);

					SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProjectCustomerOrders", "CreateCustomerOrder", "", oFunctionOutput);
					mlCreateCustomerOrder.Add(new CustomerOrder(lMessageID, oOrder.oMember.get_sProp("Message", "")));
					
					//Projektzeitdaten auf Auftrag
					lHRMOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMOrders");
					sSQL = "INSERT tdHRMOrders (EntryID,HiringID,Period,CreationDate,CreationUser,OrderID, EntityID, RecordID) " + " VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$) ";
					sSQL = StringFunctions.Replace(sSQL, "$1$", lHRMOrderID);
					sSQL = StringFunctions.Replace(sSQL, "$2$", "-1");
					sSQL = StringFunctions.Replace(sSQL, "$3$", oClientInfo.oClientProperties.lCurrentPeriod);
					sSQL = StringFunctions.Replace(sSQL, "$4$", DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate));
					sSQL = StringFunctions.Replace(sSQL, "$5$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
					sSQL = StringFunctions.Replace(sSQL, "$6$", lMessageID);
					sSQL = StringFunctions.Replace(sSQL, "$7$", lEntityID);
					sSQL = StringFunctions.Replace(sSQL, "$8$", lCustomerID);
					DataMethods2.glDBExecute(oClientInfo, sSQL);
						
				
						
					
					// This clause has no cost-row filter, so time rows in range that lie outside
					// the calculation are linked and flagged as well.
					sWhere = " tdHiringTimes.RecordID = " + lCustomerID.ToString() + " AND tdHiringTimes.IsRunning=2  AND tdHiringTimes.EntityID =" + lEntityID.ToString() + BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "") + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");
					string sWhere2 = sWhere;
					switch (lMode) {
						case 0:
							sWhere2 = sWhere + " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
							break;
						case 1:
							break;
					}
					// sWHERE adds the condition that HRMOrderID is still unset, so rows linked by
					// an earlier run keep their link.
					string sWHERE = dorrador.Sys.Data.Extensions.gsClauseAnd(sWhere2, "ISNULL(tdHiringTimes.HRMOrderID,0)=0");

					// HRMOrderID erst setzen wenn bei Berechnung Prüfung auf IsCalculate damit nicht alle auf -1 (wegen und Zeichen?) gesetzt sind
					sSQL = "UPDATE tdHiringTimes  SET HRMOrderID= " + lHRMOrderID.ToString() + " WHERE " + sWHERE;
					// HRMOrderID is set before IsCalculated because in mode 0 the filter requires
					// IsCalculated to be 0. Flagging first would leave no row for the link update
					// to match.
					DataMethods2.glDBExecute(oClientInfo, sSQL);


					// The flag update uses sWhere2 without the HRMOrderID condition, so rows
					// already linked earlier are flagged as well.
					sSQL = "UPDATE tdHiringTimes  SET IsCalculated=-1  WHERE " + sWhere2;
					DataMethods2.glDBExecute(oClientInfo, sSQL);
				}

				// A message left on the order is passed on as an information entry.
				if (!string.IsNullOrEmpty(oOrder.oMember.get_sProp("Message", "")))
				{
					oClientInfo.oErrors.bAdd(0, oOrder.oMember.get_sProp("Message", ""), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation, 0);
				}

				// Positions carrying a time-balance activity id point their
				// tdSupportTimeBalanceActivities rows at the order's OrderID.
				foreach (SalesOrderPos oOrderPos in oOrder.Positions)
				{
					int lActivityID = oOrderPos.oMember.get_lProp("TimeBalanceActivityID", 0);
					if (lActivityID != 0)
					{
						DataMethods2.glDBUpdate(oClientInfo, "tdSupportTimeBalanceActivities", "RecordID=" + oOrder.oMember.get_lProp("OrderID", 0).ToString(), "ActivityID=" + lActivityID.ToString() );
					}
				}

			} catch (Exception excep) {
				// Logs and records the message, then replaces the result with one entry of id 0
				// carrying that message.
				oClientInfo.LogSysEvent("Error in mlCreateCustomerOrder:" + excep.Message);
				oClientInfo.oErrors.bAdd(0, excep.Message, "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeInformation, 0);
				mlCreateCustomerOrder.Clear();
				mlCreateCustomerOrder.Add(new CustomerOrder(0, excep.Message));
			}

			// The list is empty when neither pass reported an order.
			return mlCreateCustomerOrder;
		}
	}
}
