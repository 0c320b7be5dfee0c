/*
 * Turns an existing sales order into a sales opportunity record and returns the new opportunity's
 * ID. It reads the order row, picks the highest rating ID, reserves the next record ID, then
 * builds and runs one INSERT from the order's fields. Finally it raises an after-event that may
 * replace the returned ID. If the order is missing or no rating exists, it adds a translated error
 * to oClientInfo.oErrors and returns 0.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.OrderTools
{
	public class CRM
	{
		/// <summary>
		/// Returns the new OpportunityID, or whatever ID an event handler leaves in the parameters,
		/// and returns 0 on either early failure without writing anything.
		/// </summary>
		public static int glCreateSalesOpportunity(dorrador.Sys.Data.ClientInfo oClientInfo, int lOrderID)
		{
			int lNextRecordID;
			string sSQL;
			string sOpportunityDesc;
			int lRatingID;

			var rsSalesOrder = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if ( rsSalesOrder.EOF ) {
				oClientInfo.oErrors.bAdd(0, dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo,"Beleg konnte nicht geöffnet werden"), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return 0;
			}

			// "1=1 ORDER BY RatingID DESC" makes the lookup return the highest RatingID. The
			// default of 0 only comes back when tdSalesOpportunityRatings has no rows.
			lRatingID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "RatingID", "tdSalesOpportunityRatings", "1=1 ORDER BY RatingID DESC", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if ( lRatingID == 0 ) {
				oClientInfo.oErrors.bAdd(0, dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo,"Bitte legen Sie zunächst eine Chancenbewertung an!"), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
				return 0;
			}

			// The ID is reserved before the INSERT because it is written as OpportunityID and also
			// handed to the event below.
			lNextRecordID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdSalesOpportunities");

			sSQL = "INSERT INTO tdSalesOpportunities( OpportunityID, OpportunityDesc, OrderSum, CurrUnit, OpportunityRating, "
						+ " EntryDate, CreationDate, CreationUser, OpportunityDate, OrderID, DivisionNr, OrderSumInternal, "
						+ " AddressID, RepresentativeID, CustomerID) VALUES ("
						+ lNextRecordID.ToString() + ",";
			// For example, Matchcode "MC1" and OrderNumber "A-17" give "MC1 - A-17", which is then
			// cut to at most 100 characters.
			sOpportunityDesc = StringFunctions.Left(rsSalesOrder.get_Fields("Matchcode").sValue + " - " + rsSalesOrder.get_Fields("OrderNumber").sValue, 100);
			sSQL = sSQL + dorrador.Sys.Data.DataTools.gsStr2Sql(sOpportunityDesc) + ",";
			// OrderSum is the net amount in the order currency. For example, gross 119.00 minus
			// tax 19.00 gives 100.00.
			sSQL = sSQL + dorrador.Sys.Tools.DataTypeFunctions.Str(rsSalesOrder.get_Fields("OrderSumGross").cValue - rsSalesOrder.get_Fields("TaxSum").cValue) + ",";
			sSQL = sSQL + rsSalesOrder.get_Fields("CurrUnit").sValue.gs2Sql() + ",";
			sSQL = sSQL + lRatingID.ToString() + ",";

			// EntryDate gets only the current date, while CreationDate gets the date and the time.
			sSQL = sSQL + dorrador.Sys.Data.DataTools.gsDate2Sql(System.DateTime.Now) + ",";
			sSQL = sSQL + dorrador.Sys.Data.DataTools.gsDateTime2Sql(System.DateTime.Now) + ",";
			sSQL = sSQL + dorrador.Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ",";
			// OpportunityDate is the delivery date when gbDate accepts it, and the booking date
			// otherwise.
			if ( dorrador.Sys.Tools.DataTypeFunctions.gbDate(rsSalesOrder.get_Fields("DeliveryDate").dtValue) ) {
				sSQL = sSQL + dorrador.Sys.Data.DataTools.gsDate2Sql(rsSalesOrder.get_Fields("DeliveryDate").dtValue) + ",";
			}
			else {
				sSQL = sSQL + dorrador.Sys.Data.DataTools.gsDate2Sql(rsSalesOrder.get_Fields("BookingDate").dtValue) + ",";
			}

			sSQL = sSQL + lOrderID.ToString() + ",";
			sSQL = sSQL + rsSalesOrder.get_Fields("DivisionNr").lValue.ToString() + ",";
			// OrderSumInternal is the same net amount converted from the order's currency, using
			// the booking date as the conversion date.
			decimal value = dorrador.Sys.Main.Currencies.gcCurrConvert(oClientInfo, rsSalesOrder.get_Fields("OrderSumGross").cValue - rsSalesOrder.get_Fields("TaxSum").cValue, rsSalesOrder.get_Fields("BookingDate").dtValue, rsSalesOrder.get_Fields("CurrUnit").sValue, 0, "", 0);
			sSQL = sSQL + dorrador.Sys.Tools.DataTypeFunctions.Str(value) + ",";
			sSQL = sSQL + rsSalesOrder.get_Fields("AddressID").lValue.ToString() + ",";

			// A database-null representative is written as SQL Null rather than as the 0 that
			// lValue would give.
			if ( DataTypeFunctions.IsDBNull(rsSalesOrder.get_Fields("RepresentativeID").Value) ) { 
				sSQL = sSQL + "Null" + ",";
			}
			else {
				sSQL = sSQL + rsSalesOrder.get_Fields("RepresentativeID").lValue.ToString() + ",";
			}

			// Only a non-prospect order (IsProspect 0) stores its CustomerID. Prospect orders get
			// Null.
			if ( rsSalesOrder.get_Fields("IsProspect").lValue == 0 ) {
				sSQL = sSQL + rsSalesOrder.get_Fields("CustomerID").lValue.ToString() + ")";
			}
			else {
				sSQL = sSQL + "Null)";
			}

			// The values were appended in the same order as the column list above, so adding a
			// column means changing both places.
			DataMethods2.glDBExecute(oClientInfo, sSQL);

			DynamicObject oParams = new DynamicObject();
			oParams.set_Prop("OpportunityID", lNextRecordID);
			oParams.set_Prop("OrderID", lOrderID);
			// Handlers can overwrite OpportunityID in oParams. It is read back after the event, so
			// the caller receives the handler's value.
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder_SalesOpportunity", "Create", "",oParams);
			lNextRecordID = oParams.get_lProp("OpportunityID");

			return lNextRecordID;
		}
	}
}
