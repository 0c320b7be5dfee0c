/*
 * Static helpers that fill in and recompute the fields of purchase order positions, which keep
 * their data as named properties in oMember, using product, supplier, project and unit rows from
 * the database. gbSetProduct is the main path: it raises a before event, reads one product row
 * joined to supplier-specific or supplier-project data, maps its columns onto the position, and
 * picks a start quantity. It then calls the project, text, delivery date, tax, variant, price and
 * attribute helpers in a fixed order, links purchase-relevant documents and raises an after event.
 * gbSetProductUnit recomputes Quantity from BaseQuantity after a unit change, then either rescales
 * the price itself or calls gbRefreshProductPrice. The weight helpers come in pairs: the refresh
 * or read methods copy per-unit weights onto the position and its variants, and the recalc methods
 * multiply those by base quantities, so the refresh must run first.
 */
#region Imports
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Purchase.Prices;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Base.Attributes;
#endregion
namespace dorrador.TalsaLor.Purchase.Orders
{
	/// <summary>
	/// Hilfsmodul für Bestellpositionen
	/// </summary>
	public class PurchaseOrderPosMethods
	{
		/// <summary>
		/// Leifert ein Purchase.PurchaseOrderPos-Objekt nach Positionsindex zurueck
		/// </summary>
		/// <param name="oPurchaseOrder"></param>
		/// <param name="lPosIndex"></param>
		public static PurchaseOrderPos goGetPositionByIndex(PurchaseOrder oPurchaseOrder, int lPosIndex) {
			// Stays null when no position carries the requested PosIndex.
			PurchaseOrderPos oPurchaseOrderPos = null;

			// Every position is checked and the loop never breaks, so if two positions share a
			// PosIndex the later one in Positions is returned.
			foreach (PurchaseOrderPos oTmpPurchaseOrderPos in oPurchaseOrder.Positions) {
				if (oTmpPurchaseOrderPos.oMember.get_lProp("PosIndex", 0) == lPosIndex) oPurchaseOrderPos = oTmpPurchaseOrderPos;
			}

			return oPurchaseOrderPos;

		}

		/// <summary>
		/// Uebernimmt eine Produktdaten nach einer änderung der ProduktID
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">Purchase.PurchaseOrder-Objekt</param>
		/// <param name="oPos">Purchase.PurchaseOrderPos-Objekt</param>
		/// <param name="lProductID">neue ProduktID</param>
		public static bool gbSetProduct(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPos, int lProductID, bool bGetPrices = true) {
			// The recordsets, counters and flags below are reused across the mapping loop and the
			// document reference loop further down.
			Recordset	rsRecord;
			Recordset	rsUnit;
			int			i;
			string		sValue;
			string		sLanguage;
			decimal cPriceUnit;
			int lSupplierID, lProjectID, lSupplierProjectID;
			string sFrom = "";
			string sSubQuery = "";
			Collection oParams;
			string sTmpXmlPos = "";
			string sProductUnit = "";

			try {
				// Handlers of the before event get the order, the position and the requested
				// product ID in one dynamic object, and can set Cancel and Result on it.
				var oSetProductData = new DynamicObject();
				oSetProductData.set_Prop("Order", oPurchaseOrder);
				oSetProductData.set_Prop("Pos", oPos);
				oSetProductData.set_Prop("ProductID", lProductID);
				
				SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPos", "SetProduct", "", oSetProductData);

				// A cancelling handler decides the return value through Result (default false),
				// and the position is left exactly as the handler left it.
				if (oSetProductData.get_bProp("Cancel", false)) return oSetProductData.get_bProp("Result", false);

				// The null check comes after the before event, so handlers are still called with a
				// null Pos.
				if (oPos == null) return false;

				// A supplier is required because every supplier-specific join below filters on it;
				// without one the method returns false before reading any product data.
				lSupplierID = oPurchaseOrder.oMember.get_lProp("SupplierID", 0);
				if (lSupplierID == 0) return false;

				// need product here to check against specific supplier
				if (lProductID == -1) lProductID = oPos.oMember.get_lProp("ProductID", 0);

				lProjectID = oPurchaseOrder.oMember.get_lProp("ProjectID", 0);
				// Yields 0 when no tdSupplierProjects row links this order's project to the
				// supplier, and the plain supplier join is used then.
				lSupplierProjectID = DataMethods.glGetDBValue(oClientInfo, "SupplierProjectID", "tdSupplierProjects", "ProjectID=" + lProjectID + " AND SupplierID=" + lSupplierID, 0);

				// Only when the product is listed in the supplier project are the ps columns
				// (PurchaseUnit, PriceUnit2, MinQuantity, BundleQuantity, OrderUnit) taken from
				// tdSupplierProjectProducts; otherwise sFrom stays empty and the next line chooses
				// the supplier table.
				if (lSupplierProjectID != 0) {
					// we are part of a project, check if the product is a member
					if (DataMethods.gbDBExists(oClientInfo, "ProductID", "tdSupplierProjectProducts", "SupplierProjectID=" + lSupplierProjectID + " AND ProductID=" + lProductID))
						sFrom = "tdProducts p  LEFT JOIN tdSupplierProjectProducts ps ON (p.ProductID=ps.ProductID AND ps.SupplierProjectID=" + lSupplierProjectID + ")";
				}

				// The LEFT JOIN keeps the product row even when the supplier has no entry for it;
				// all ps columns are then null and reach the loop as empty strings.
				if (DataTools.gbStrIsEmpty(sFrom)) sFrom = "tdProducts p  LEFT JOIN tdProductSuppliers ps ON (p.ProductID=ps.ProductID AND ps.SupplierID=" + lSupplierID + ")";

				// The order of this column list matters: BaseUnit comes before PurchaseUnit,
				// PurchaseUnit before OrderUnit, and p.PriceUnit before PriceUnit2, and the switch
				// below relies on values stored by earlier columns.
				rsRecord = DataMethods.grsGetDBRecordset(oClientInfo, "p.ProductID,ProductGroup,ProductNumber,Name1,Name2,BaseUnit,Matchcode," +
														 "Taxation,IsManual,DivisionDependency,ProductType,BaseDecimals,ps.PurchaseUnit," +
														 "p.PriceUnit,p.NotCashDiscountable, ps.PriceUnit as PriceUnit2,ps.MinQuantity,ps.BundleQuantity" +
														 ",CostCenter,CostObjective,ExpenseCode,PurchaseAccountID,ExternalProduction," +
														 "QuantityFormula,p.ProductWeight,p.ProductNetWeight,p.WeightUnit,ps.OrderUnit, p.ManufacturerNumber, p.IsInternalPos", 
														 sFrom, "p.ProductID=" + lProductID, "");

				// No row for the product ID means false, and at this point no property of the
				// position has been changed yet.
				if (rsRecord.EOF) return false;

				// Each column is handled once, in select order; database nulls are turned into
				// empty strings before the switch.
				for (i = 0; i <= rsRecord.Fields.Count() - 1; i++) {
					if (DataTypeFunctions.IsDBNull(rsRecord.get_Fields(i).Value)) sValue = ""; else sValue = rsRecord.get_Fields(i).sValue;

					// Columns without a special case are stored under their own column name by the
					// default branch.
					switch (rsRecord.get_Fields(i).Name) {
						// An empty Name1 is replaced by the Matchcode, and by an empty string if
						// the Matchcode is null as well.
						case "Name1":
							if (DataTools.gbStrIsEmpty(sValue)) {
								if (DataTypeFunctions.IsDBNull(rsRecord.get_Fields("Matchcode").Value)) oPos.oMember.set_Prop("Name1", "");
								else oPos.oMember.set_Prop("Name1", rsRecord.get_Fields("Matchcode").sValue);
							}
							else oPos.oMember.set_Prop("Name1", sValue);

							break;
						// An empty purchase unit, or one equal to the BaseUnit already stored by
						// the default branch, means the base unit with conversion 1 and
						// BaseDecimals quantity decimals.
						case "PurchaseUnit":
							bool bPu;
							if (DataTools.gbStrIsEmpty(sValue)) bPu = true; else bPu = sValue == oPos.oMember.get_sProp("BaseUnit", "");

							if (bPu) {
								oPos.oMember.set_Prop("Unit", oPos.oMember.get_sProp("BaseUnit", ""));
								oPos.oMember.set_Prop("QuantityDecimals", rsRecord.get_Fields("BaseDecimals").lValue);
								oPos.oMember.set_Prop("UnitConversion", 1);
							}
							else {
								// Any other purchase unit needs a tdProductUnits row for this
								// product; without one the position falls back to the base unit,
								// conversion 1.
								rsUnit = DataMethods.grsGetDBRecordset(oClientInfo, "UnitConversion,UnitDecimals", "tdProductUnits", "ProductID=" + lProductID + " AND Unit=" + DataTools.gsStr2Sql(sValue), "");
								if (rsUnit.EOF) {
									oPos.oMember.set_Prop("Unit", oPos.oMember.get_sProp("BaseUnit", ""));
									oPos.oMember.set_Prop("QuantityDecimals", rsRecord.get_Fields("BaseDecimals").lValue);
									oPos.oMember.set_Prop("UnitConversion", 1);
								}
								else {
									oPos.oMember.set_Prop("Unit", sValue);
									oPos.oMember.set_Prop("QuantityDecimals", rsUnit.get_Fields("UnitDecimals").lValue);
									oPos.oMember.set_Prop("UnitConversion", rsUnit.get_Fields("UnitConversion").dValue);
								}
								rsUnit.Close();
							}

							break;
						// OrderUnit is compared with the Unit just set by the PurchaseUnit case
						// and only acts when it differs; sProductUnit records that an order unit
						// was applied, which later skips the min and bundle quantities and forces
						// Quantity 1.
						case "OrderUnit":
							if (sValue != oPos.oMember.get_sProp("Unit", "")) {
								if (sValue == oPos.oMember.get_sProp("BaseUnit", "")) {

									sProductUnit = sValue;

									oPos.oMember.set_Prop("Unit", sValue);
									oPos.oMember.set_Prop("QuantityDecimals", rsRecord.get_Fields("BaseDecimals").lValue);
									oPos.oMember.set_Prop("UnitConversion", 1);
								}
								else {
									// An order unit without a tdProductUnits row is ignored: Unit
									// stays as chosen from the purchase unit and sProductUnit
									// stays empty.
									rsUnit = DataMethods.grsGetDBRecordset(oClientInfo, "UnitConversion,UnitDecimals", "tdProductUnits", "ProductID=" + lProductID + " AND Unit=" + DataTools.gsStr2Sql(sValue), "");
									if (!rsUnit.EOF) {
										sProductUnit = sValue;
										oPos.oMember.set_Prop("Unit", sValue);
										oPos.oMember.set_Prop("QuantityDecimals", rsUnit.get_Fields("UnitDecimals").lValue);
										oPos.oMember.set_Prop("UnitConversion", rsUnit.get_Fields("UnitConversion").dValue);
									}
									rsUnit.Close();
								}
							}
							break;
						// Both weight columns land here and compute the same value, so Weight is
						// written twice with the gross weight, or the net weight when gross is 0
						// (gross 0, net 2.5 gives Weight 2.5).
						case "ProductWeight":
						case "ProductNetWeight":
							decimal weight = rsRecord.get_Fields("ProductWeight").cValue;
							if (weight == 0)
								weight = rsRecord.get_Fields("ProductNetWeight").cValue;
							oPos.oMember.set_Prop("Weight", weight);
							break;
						// p.PriceUnit was already stored by the default branch; a non-empty
						// supplier price unit then replaces it.
						case "PriceUnit2":
							if (DataTools.gbStrIsNotEmpty(rsRecord.get_Fields(i).sValue)) oPos.oMember.set_Prop("PriceUnit", rsRecord.get_Fields(i).cValue);

							break;
						// Only the stored values 2 and 3 count as an internal position; every
						// other value, including empty, gives false.
						case "IsInternalPos":
							bool bTmpInternalPos;
							if (rsRecord.get_Fields(i).lValue == 2 || rsRecord.get_Fields(i).lValue == 3)
								bTmpInternalPos = true;
							else
								bTmpInternalPos = false;

							oPos.oMember.set_Prop("IsInternalPos", bTmpInternalPos);

							break;
						// These two columns are only read by other cases and are not stored on the
						// position.
						case "BaseDecimals":
						case "Matchcode":
							// ignore these
							break;
						case "NotCashDiscountable":
							//value can be 0,-1,2 or 3
							int iNotCashDiscountable = rsRecord.get_Fields("NotCashDiscountable").lValue;
							// -1 and 3 become -1, every other value (0, 2 or empty) becomes 0;
							// gbRefreshProductDetails maps it the same way.
							if (iNotCashDiscountable == -1 || iNotCashDiscountable == 3) {
								oPos.oMember.set_Prop("NotCashDiscountable", -1);
							}
							else {
								oPos.oMember.set_Prop("NotCashDiscountable", 0);
							}
							break;
						// The value is stored as a string, for example ProductGroup, Taxation or
						// MinQuantity.
						default:
							oPos.oMember.set_Prop(rsRecord.get_Fields(i).Name, sValue);

							break;
					}
				}

				// A manual product keeps no names, even those just set from Name1, Name2 or the
				// Matchcode; the field is read before the recordset is closed.
				if (rsRecord.get_Fields("IsManual").bValue) {
					oPos.oMember.set_Prop("Name1", "");
					oPos.oMember.set_Prop("Name2", "");
				}
				rsRecord.Close();

				// The quantity always restarts from 0, so a previous product's quantity is never
				// carried over.
				oPos.oMember.set_Prop("Quantity", 0);

				// The minimum quantity is applied first and the bundle quantity second, so the
				// larger one wins: Min 10 and Bundle 12 give 12, Min 20 and Bundle 12 give 20.
				// Neither applies when an order unit was chosen.
				if (oPos.oMember.get_cProp("MinQuantity", 0) > oPos.oMember.get_cProp("Quantity", 0) && DataTools.gbStrIsEmpty(sProductUnit)) oPos.oMember.set_Prop("Quantity", oPos.oMember.get_cProp("MinQuantity", 0));

				if (oPos.oMember.get_cProp("BundleQuantity", 0) > oPos.oMember.get_cProp("Quantity", 0) && DataTools.gbStrIsEmpty(sProductUnit)) oPos.oMember.set_Prop("Quantity", oPos.oMember.get_cProp("BundleQuantity", 0));

				// Calculate the price-unit here, to be used instead of Quantity 1 if the Quantity is 0
				cPriceUnit = oPos.oMember.get_cProp("PriceUnit", 0);

				// Quantity is 1 when an order unit was set; otherwise, with PriceUnit 100 and no
				// min or bundle quantity, Quantity becomes 100; if Quantity is still 0 after all
				// that, it becomes 1.
				if (DataTools.gbStrIsNotEmpty(sProductUnit))
					// Anderer als Basiseinheit => Menge 1 setzen
					oPos.oMember.set_Prop("Quantity", 1);
				else if (cPriceUnit > 0 && oPos.oMember.get_cProp("MinQuantity", 0) == 0 && oPos.oMember.get_cProp("BundleQuantity", 0) == 0)
					// if no MinQuantity and a PriceUnit > 0 are defined take the PriceUnit as quantity
					oPos.oMember.set_Prop("Quantity", cPriceUnit);
				else if (oPos.oMember.get_cProp("Quantity", 0) == 0)
					// do not calculate PriceUnit here => set Qty to 1
					oPos.oMember.set_Prop("Quantity", 1);

				// The header delivery date is the default; gbCalcProductDeliveryDate below may
				// replace it.
				oPos.oMember.set_Prop("DeliveryDate", oPurchaseOrder.oMember.get_dtProp("DeliveryDate", default(DateTime)));
				// -1 is the value this code uses for a set flag, as with NotCashDiscountable.
				oPos.oMember.set_Prop("GetsDiscount", -1);

				// Set Default PriceDecimals
				oPos.oMember.set_Prop("PriceDecimals", 2);

				// Project cost center and cost objective overwrite the values copied from the
				// product row when the project settings require it.
				gbSetProjectPosData(oClientInfo, oPurchaseOrder, oPos);

				sLanguage = oPurchaseOrder.oMember.get_sProp("Language", "");
				// Names and position texts are chosen for the order's language, not the user's.
				PurchaseOrderPosMethods.gbRefreshProductText(oClientInfo, oPos, oPurchaseOrder, sLanguage);

				// Tax is refreshed on the next line anyway, so the delivery date calculation is
				// told not to do it itself.
				if (GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseAddProcurementTime", null) != 0) PurchaseOrderPosMethods.gbCalcProductDeliveryDate(oClientInfo, oPurchaseOrder, oPos, false);

				// Runs after the delivery date is final, because the tax key depends on the
				// position's DeliveryDate.
				gbRefreshPosTax(oClientInfo, oPurchaseOrder, oPos);

				// check if the product is an variant-product
				bool hasVariants, hasMainVariants, hasSerialNumbers;
				// All three flags start false, so they stay false if the lookup leaves them
				// untouched.
				hasVariants = hasMainVariants = hasSerialNumbers = false;

				// The flags are stored as integers converted from the booleans, and the weight
				// methods read HasVariants back as a boolean.
				PurchaseOrderPosTools.gbGetProductVariantInfo(oClientInfo, lProductID, ref hasVariants, ref hasMainVariants, ref hasSerialNumbers);
				oPos.oMember.set_Prop("HasVariants", DataTypeFunctions.glCInt(hasVariants));
				oPos.oMember.set_Prop("HasMainVariants", DataTypeFunctions.glCInt(hasMainVariants));
				oPos.oMember.set_Prop("HasSerialNumbers", DataTypeFunctions.glCInt(hasSerialNumbers));

				// Calculate the prices here
				if (bGetPrices)
					gbRefreshProductPrice(oClientInfo, oPurchaseOrder, oPos);
				else {
					// Without a price lookup an existing Price and Discount are kept; only zero
					// values are written back as 0.
					if (oPos.oMember.get_cProp("Price", 0) == 0) oPos.oMember.set_Prop("Price", 0);

					if (oPos.oMember.get_cProp("Discount", 0) == 0) oPos.oMember.set_Prop("Discount", 0);
				}

				// Product attributes are copied last so that they reflect the product just set.
				mbSetProductAttributes(oClientInfo, oPos);

				// get default product warehouse
				if (Editions.gbCheckDBEditions(oClientInfo, "WWS,KFM2")) {
					// The main warehouse is looked up for the product without variant, in the
					// user's division when the product is division dependent, otherwise in
					// division 0.
					sSubQuery = "ProductID=" + lProductID + " AND VariantID=0 ";
					if (oPos.oMember.get_bProp("DivisionDependency", false))
						sSubQuery += " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;
					else
						sSubQuery += " AND DivisionNr=0";
					//Erfassungslager darf nicht leer bleiben (Constraint in der Datenbank)
					//kann aber trotzdem 0 sein wenn keine default Lager eingegebnen wurde
					oPos.oMember.set_Prop("WarehouseID", DataMethods.glGetDBValue(oClientInfo, "MainWarehouse", "tdProductStockInfo", sSubQuery));
				}

				// Dokumente mit Hinweis fuer Einkauf suchen
				rsRecord = DataMethods.grsGetDBRecordset(oClientInfo,
														 "d.DocumentID,d.DocumentDesc, dg.DocumentGroupName",
														 "tdDocumentReferences dr INNER JOIN tsDocumentReferenceTypes drt " +
														 "ON dr.TypeID=drt.TypeID AND drt.EntityName='Products' " +
														 "INNER JOIN tdDocuments d ON dr.DocumentID=d.DocumentID " +
														 "LEFT JOIN tdDocumentGroups dg ON d.DocumentGroup=dg.DocumentGroupName ",
														 "dr.ReferenceID" + "=" + lProductID + " AND (dg.AddPurchaseOrderReference=-1)");

				// Documents linked to the product whose document group is flagged for purchase
				// orders are now attached to this order unless already attached.
				int lDocumentID;
				// The reference type for purchase orders is looked up once per call; -1 when no
				// such type row exists.
				int lOrderRefTypeID = DataMethods.glGetDBValue(oClientInfo, "TypeID", "tsDocumentReferenceTypes", "EntityName='PurchaseOrders'", -1);
				while (!rsRecord.EOF) {

					lDocumentID = rsRecord.get_Item("DocumentID").lValue;

					// Read per document so the order type check below always uses the current
					// header value.
					int orderType = oPurchaseOrder.oMember.get_lProp("OrderType", 0);

					// A document group that has any order-type configuration with OrderVariant 1
					// is only used for the order types listed there; groups with no such
					// configuration apply to every order type.
					if (DataMethods.gbDBExists(oClientInfo, "ConfigID", "tdDocumentGroupsOrderConfig", "DocumentGroup=" + DataTools.gs2Sql(rsRecord.get_Item("DocumentGroupName").sValue) + " AND OrderVariant=1"))
						if (!DataMethods.gbDBExists(oClientInfo, "ConfigID", "tdDocumentGroupsOrderConfig", "DocumentGroup=" + DataTools.gs2Sql(rsRecord.get_Item("DocumentGroupName").sValue) + " AND OrderVariant=1 AND OrderType=" + orderType)) {
							rsRecord.MoveNext();
							continue;
						}

					// Referenz noch nicht hinzugefügt?
					if (DataMethods.gbDBExists(
							oClientInfo, "ReferenceID",
							"tdDocumentReferences",
							" DocumentID=" + lDocumentID + " AND TypeID=" + lOrderRefTypeID + " AND ReferenceID=" + oPurchaseOrder.lOrderID)) {
						// Verweis bereits vorhanden
						rsRecord.MoveNext();
						// An existing reference between this document and this order is skipped,
						// so repeated product changes do not create duplicates.
						continue;
					}
					// A failed link only adds a translated error with the document description;
					// the loop continues and the method can still return true.
					if (!Sys.Document.DocDocumentsT.gbAddDocumentRef(oClientInfo, lDocumentID, oPurchaseOrder.lOrderID, lOrderRefTypeID))
						oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dokumentenverweis konnte nicht hinzugefügt werden.") + " " + rsRecord.get_Item("DocumentDesc").sValue);

					rsRecord.MoveNext();
				}

				// Event aufrufen
				oParams = new Collection();
				// The after event receives the order and the position under fixed keys, plus the
				// product ID as text.
				oParams.Add(oPurchaseOrder, "PurchaseOrder");
				oParams.Add(oPos, "PurchaseOrderPos");
				// A rejecting after handler supplies an XML message that is added as an error; the
				// position keeps every change made above while the method returns false.
				if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderPos", "SetProduct", Convert.ToString(lProductID), oParams, ref sTmpXmlPos)) {
					oClientInfo.oErrors.bAdd(0, sTmpXmlPos, "", Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return false;
				}

				return true;

			}
			catch (Exception exException) {
				// The error is logged with the method name and the exception is thrown again to
				// the caller.
				oClientInfo.LogSysEvent("Error in gbSetProduct: " + exException.Message);
				throw exException;
			}
		}

		/// <summary>
		/// Uebernimmt einen Rabatt 
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oSalesOrder">Purchase.PurchaseOrder-Objekt</param>
		/// <param name="oPos">Purchase.PurchaseOrderPos-Objekt</param>
		/// <param name="lDiscountID">Rabatt-ID</param>
		public static bool gbSetDiscount(ClientInfo oClientInfo, PurchaseOrder oSalesOrder, PurchaseOrderPos oPos, int lDiscountID) {

			// The position becomes a sum-type position before the discount is looked up, so it
			// keeps that type even when the discount ID is not found.
			oPos.oMember.set_Prop("PosType", (int)PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeSum);

			// Every column of the discount row is read; an unknown discount ID returns false.
			var rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDiscounts", "DiscountID=" + lDiscountID);
			if (rsProduct.EOF) return false;

			// Positionstext setzen
			string sDiscountname = rsProduct.get_Item("Name1").sValue;
			// As with products, an empty Name1 falls back to the Matchcode.
			if (DataTools.gbStrIsEmpty(sDiscountname))
				sDiscountname = rsProduct.get_Item("Matchcode").sValue;

			// The name is translated into the order's language before it becomes the position
			// text.
			sDiscountname = Dictionary.gsTranslateUserLanguage(oClientInfo, sDiscountname, oSalesOrder.oMember.get_sProp("Language", ""));

			oPos.oMember.set_Prop("Name1", sDiscountname);
			// DiscountValue goes into the same Discount property that gbRefreshProductPrice fills
			// for product positions.
			oPos.oMember.set_Prop("Discount", rsProduct.get_Item("DiscountValue").cValue);
			oPos.oMember.set_Prop("DiscountID", rsProduct.get_Item("DiscountID").lValue);
			oPos.oMember.set_Prop("DiscountCalcType", rsProduct.get_Item("DiscountCalcType").lValue);
			oPos.oMember.set_Prop("DiscountType", rsProduct.get_Item("DiscountType").lValue);

			return true;
		}

		/// <summary>
		/// Stzt den positionsbezogenen Preis
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		/// <param name="cPrice">Preis</param>
		public static bool gbSetPosPrice(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPos, decimal cPrice) {
			// PriceDecimals -1 means the price is rounded by the rules of the order currency; any
			// other value is the number of decimals for commercial rounding.
			int lDecimals = oPos.oMember.get_lProp("PriceDecimals", 0);

			if (lDecimals == -1)
				cPrice = Currencies.gcCurrRound(oClientInfo, cPrice, oPurchaseOrder.oMember.get_sProp("CurrUnit", ""));
			else
				cPrice = DataTypeFunctions.gcRound(cPrice, lDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

			// The rounded price is stored as is; no discount or price unit is applied here.
			oPos.oMember.set_Prop("Price", cPrice);

			return true;
		}

		/// <summary>
		/// Ermittelt den Preis und den Rabatt für eine Position
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		/// <returns></returns>
		public static bool gbRefreshProductPrice(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPos) {
			// Filled by the discount lookup; when it comes back false the discount is folded into
			// the price.
			bool bIsDiscountable = false;
			decimal cPrice, cDiscount;
			int lVariantID = 0;
			Collection oParams;
			string sXmlPos = "";

			try {
				// No position means false and no events are raised.
				if (oPos == null) return false;

				oParams = new Collection();
				oParams.Add(oPurchaseOrder, "PurchaseOrder");
				oParams.Add(oPos, "PurchaseOrderPos");

				// A before handler that rejects the call has handled pricing itself, so the method
				// returns true and leaves Price and Discount unchanged.
				if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPos", "GetPrice", "", oParams, ref sXmlPos)) {
					// Wenn Vorprogramm den Datensatz ablehnt
					return true;
				}

				// Varianten ID ermitteln
				if (oPos.Variants.Count() > 0) {
					// Only when the product prices by variant is the first variant of the position
					// used for the lookup; otherwise lVariantID stays 0.
					if (DataMethods.glGetDBValue(oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0), 0) != 0) {
						// Variantenpreise ermitteln
						lVariantID = ((PurchaseOrderPosVar)oPos.Variants[0]).oMember.get_lProp("VariantID", 0);
					}
				}

				// Product and supplier filter shared by the price unit lookup below.
				string sSql = "ProductID=" + oPos.oMember.get_lProp("ProductID", 0) + " AND SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0);

				// PriceUnit holen
				if (DataMethods.gbDBExists(oClientInfo, "ProductID", "tdProductSuppliers", sSql))
					oPos.oMember.set_Prop("PriceUnit", DataMethods.gcGetDBValue(oClientInfo, "PriceUnit", "tdProductSuppliers", sSql, 0));

				// Preis ermitteln
				int decimals = -1;
				// decimals goes in as -1; the price function sets it to the decimals of a stored
				// historic price or leaves -1 for a current price.
				cPrice = PurchasePrices.gcGetProductPrice(oClientInfo, oPurchaseOrder.oMember.get_lProp("SupplierID", 0),
														  oPos.oMember.get_lProp("ProductID", 0), oPos.oMember.get_cProp("Quantity", 0),
														  oPurchaseOrder.oMember.get_sProp("CurrUnit", ""), oPurchaseOrder.oMember.get_bProp("PriceType", false),
														  oPurchaseOrder.oMember.get_dtProp("BookingDate", default(DateTime)),
														  oPos.oMember.get_lProp("TaxKey", 0), ref decimals, oPurchaseOrder.oMember.get_lProp("ProjectID", 0), oPurchaseOrder.oMember.get_dProp("CurrRate", 0), oPos.oMember.get_sProp("Unit", ""), lVariantID);

				// The product's own price decimals are read on every call but used only for
				// current prices.
				int basePriceDecimals = DataMethods.glGetDBValue(oClientInfo, "PriceDecimals", "tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0), 0);
				// For a current price the product setting decides the decimals, with 2 when the
				// product has -1 as well; for example product decimals 3 round 12.3456 to 12.346.
				if (decimals == -1) {
					//bei aktuellem preis wird auf die artikel einstellung gerundet...
					decimals = basePriceDecimals;
					if (decimals == -1) decimals = 2;
					oPos.oMember.set_Prop("PriceDecimals", decimals);
					cPrice = DataTypeFunctions.gcRound(cPrice, decimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
				}
				else {
					//...bei historischem preis werden dessen nachkommastellen uebernommen
					oPos.oMember.set_Prop("PriceDecimals", decimals);
				}

				// The discount lookup uses the same supplier, product, quantity, booking date,
				// project, unit and variant as the price lookup.
				cDiscount = PurchasePrices.gcGetProductDiscount(oClientInfo, oPurchaseOrder.oMember.get_lProp("SupplierID", 0),
																oPos.oMember.get_lProp("ProductID", 0), oPos.oMember.get_cProp("Quantity", 0),
																oPurchaseOrder.oMember.get_dtProp("BookingDate", default(DateTime)), ref bIsDiscountable, oPurchaseOrder.oMember.get_lProp("ProjectID", 0),
																oPos.oMember.get_sProp("Unit", ""), lVariantID);

				// A discount that may not stay separate is folded into the price and cleared:
				// price 50 with discount 10 becomes 50 × 90 / 100 = 45, rounded, and Discount
				// becomes 0.
				if (!bIsDiscountable) {
					cPrice = cPrice * (100 - cDiscount) / 100;
					if (decimals == -1)
						cPrice = Currencies.gcCurrRound(oClientInfo, cPrice, oPurchaseOrder.oMember.get_sProp("CurrUnit", ""));
					else
						cPrice = DataTypeFunctions.gcRound(cPrice, decimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
					cDiscount = 0;
				}
				// Price and Discount are written together, after any folding, so they always
				// belong to the same lookup.
				oPos.oMember.set_Prop("Price", cPrice);
				oPos.oMember.set_Prop("Discount", cDiscount);

				// Event aufrufen
				oParams = new Collection();
				oParams.Add(oPurchaseOrder, "PurchaseOrder");
				oParams.Add(oPos, "PurchaseOrderPos");

				// A rejecting after handler adds its XML message as an error and the method
				// returns false, although the new price is already on the position.
				if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderPos", "GetPrice", "", oParams, ref sXmlPos)) {
					oClientInfo.oErrors.bAdd(0, sXmlPos, "", Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);
					return false;
				}

				return true;
			}
			catch (Exception exException) {
				// Logged under this method's name and thrown again to the caller.
				oClientInfo.LogSysEvent("Error in Purchase.gbRefreshProductPrice: " + exException.Message);
				throw exException;
			}
		}

		/// <summary>
		/// Ermittelt den Produktstext für die Benutzersprache
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		/// <param name="oOrder">PurchaseOrder-Objekt</param>
		/// <param name="sLanguage">Gewünschter Sprachkreis</param>
		public static bool gbRefreshProductText(ClientInfo oClientInfo, PurchaseOrderPos oPos, PurchaseOrder oOrder, string sLanguage) {

			Recordset rsProduct;
			int lProductID, lSupplierID, lProjectID;
			string sInternalLanguage;
			string sTmp = "", sTmpShort = "", sTmpLong = "";
			int lSupplierProjectID = 0;
			bool bFound = false;

			try {
				// No position means false and nothing is read.
				if (oPos == null) return false;

				// Positions with PosType above 3 are left untouched and the method returns false.
				if (oPos.oMember.get_lProp("PosType", 0) > 3) return false;

				lProductID = oPos.oMember.get_lProp("ProductID", 0);
				lSupplierID = oOrder.oMember.get_lProp("SupplierID", 0);

				// The internal language setting defaults to "D" when it is not configured.
				sInternalLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage", "D");

				// Only for a language other than the internal one are translated names looked for
				// in tdProductDesc.
				if (sLanguage != sInternalLanguage)	{
					rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "Name1,Name2", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gs2Sql(sLanguage), "");

					if (!rsProduct.EOF)	{
						// A translation counts as found when either name is non-empty; both names
						// are then taken, even if one of them is empty.
						if (DataTools.gbStrIsNotEmpty(rsProduct.get_Item("Name1").sValue) || DataTools.gbStrIsNotEmpty(rsProduct.get_Item("Name2").sValue)) {
							oPos.oMember.set_Prop("Name1", rsProduct.get_Fields("Name1").sValue);
							oPos.oMember.set_Prop("Name2", rsProduct.get_Fields("Name2").sValue);
							bFound = true;
						}
					}
				}

				// Without a usable translation the master data names are used: Matchcode first,
				// replaced by Name1 when that is non-empty.
				if (!bFound) {
					rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "Name1,Name2,Matchcode", "tdProducts", "ProductID=" + lProductID, "");
					if (!rsProduct.EOF)	{
						oPos.oMember.set_Prop("Name1", rsProduct.get_Fields("Matchcode").sValue);
						if (DataTools.gbStrIsNotEmpty(rsProduct.get_Fields("Name1").sValue)) oPos.oMember.set_Prop("Name1", rsProduct.get_Fields("Name1").sValue);

						oPos.oMember.set_Prop("Name2", rsProduct.get_Fields("Name2").sValue);
					}
				}

				// This setting selects the plain supplier text mode, in which the supplier's names
				// and description replace the product texts as a whole.
				bool bNoStyles = GeneralProperties.gbGetGeneralProperty(oClientInfo, "PurchasePosPlainSupplierTexts", false);
				bool bNames = false;
				bool bPName = false;

				// The supplier's own names, purchase number and description for this product may
				// override the names chosen above.
				rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ProductPurchaseName1,ProductPurchaseName2," +
																	   "ProductPurchaseNumber,DescriptionText", "tdProductSuppliers",
														  "SupplierID=" + lSupplierID + " AND ProductID=" + lProductID);

				if (!rsProduct.EOF)	{
					// bNames is true when the supplier entry has at least one purchase name.
					bNames = (DataTools.gbStrIsNotEmpty(rsProduct.get_Fields("ProductPurchaseName2").sValue) || 
							  DataTools.gbStrIsNotEmpty(rsProduct.get_Fields("ProductPurchaseName1").sValue));

					// The supplier's article number is stored only when non-empty, so an earlier
					// PurchaseNumber survives an empty entry.
					if (DataTools.gbStrIsNotEmpty(rsProduct.get_Fields("ProductPurchaseNumber").sValue)) 
						oPos.oMember.set_Prop("PurchaseNumber", rsProduct.get_Fields("ProductPurchaseNumber").sValue);

					// In plain mode both supplier names replace the position names, even if one of
					// them is empty; the supplier description is kept in sTmp for the position
					// text.
					if (bNoStyles & bNames) {
						oPos.oMember.set_Prop("Name1", rsProduct.get_Fields("ProductPurchaseName1").sValue);
						oPos.oMember.set_Prop("Name2", rsProduct.get_Fields("ProductPurchaseName2").sValue);
						sTmp = rsProduct.get_Item("DescriptionText").sValue;
						bPName = true;
					}
					else {
						// Outside plain mode each non-empty supplier name replaces only its own
						// field, so an empty supplier Name1 keeps the product Name1.
						if (DataTools.gbStrIsNotEmpty(rsProduct.get_Fields("ProductPurchaseName2").sValue)) 
							oPos.oMember.set_Prop("Name2", rsProduct.get_Fields("ProductPurchaseName2").sValue);

						if (DataTools.gbStrIsNotEmpty(rsProduct.get_Fields("ProductPurchaseName1").sValue)) {
							oPos.oMember.set_Prop("Name1", rsProduct.get_Fields("ProductPurchaseName1").sValue);
							bPName = true;
						}
						sTmp = rsProduct.get_Item("DescriptionText").sValue;
					}
				}

				rsProduct.Close();

				// A supplier project is only looked up when the order has a project.
				lProjectID = oOrder.oMember.get_lProp("ProjectID", 0);
				if (lProjectID!=0 )
					lSupplierProjectID = DataMethods.glGetDBValue(oClientInfo, "SupplierProjectID", "tdSupplierProjects", "SupplierID=" + lSupplierID + " AND ProjectID=" + lProjectID, 0);

				if (lSupplierProjectID!=0)
				{
					// Supplier project entries override names and purchase number once more, field
					// by field and only when non-empty; the indexes follow this select list.
					rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "ProductPurchaseName1,ProductPurchaseName2,ProductPurchaseNumber", "tdSupplierProjectProducts", "SupplierProjectID=" + lSupplierProjectID + " AND ProductID=" + lProductID);
					if (!rsProduct.EOF)
					{
						if(DataTools.gbStrIsNotEmpty(rsProduct.get_Item(0).sValue)) oPos.oMember.set_Prop("Name1", rsProduct.get_Item(0).sValue);
						if(DataTools.gbStrIsNotEmpty(rsProduct.get_Item(1).sValue)) oPos.oMember.set_Prop("Name2", rsProduct.get_Item(1).sValue);
						if(DataTools.gbStrIsNotEmpty(rsProduct.get_Item(2).sValue)) oPos.oMember.set_Prop("PurchaseNumber", rsProduct.get_Item(2).sValue);
					}
				}

				// With position texts enabled, PosText is built from the product's description and
				// dimension text, in the order language first and the internal language as
				// fallback.
				if (GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseProductPosTexts", 0) != 0) {
					bFound = false;

					rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "DescriptionText,DimensionText", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gs2Sql(sLanguage), "");

					if (!rsProduct.EOF)	{
						sTmpLong = rsProduct.get_Fields("DescriptionText").sValue;
						sTmpShort = rsProduct.get_Fields("DimensionText").sValue;

						// The order language counts as found when at least one of the two texts is
						// non-empty.
						if (DataTools.gbStrIsNotEmpty(sTmpLong) || DataTools.gbStrIsNotEmpty(sTmpShort)) bFound = true;
					}

					if (!bFound) {
						rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, "DescriptionText,DimensionText", "tdProductDesc", "ProductID=" + lProductID + " AND Language=" + DataTools.gs2Sql(sInternalLanguage), "");
						if (!rsProduct.EOF)	{
							sTmpLong = rsProduct.get_Fields("DescriptionText").sValue;
							sTmpShort = rsProduct.get_Fields("DimensionText").sValue;
						}
					}
					// A non-empty supplier description replaces the product's long description.
					if (DataTools.gbStrIsNotEmpty(sTmp)) sTmpLong = sTmp;

					// Both parts are joined with a line break: "A" and "B" give "A<br>B"; with
					// only one part, that part alone is stored.
					if (DataTools.gbStrIsNotEmpty(sTmpLong) && DataTools.gbStrIsNotEmpty(sTmpShort)) 
						oPos.oMember.set_Prop("PosText", sTmpLong + "<br>" + sTmpShort);
					else 
						oPos.oMember.set_Prop("PosText", sTmpLong + sTmpShort);
					
					// In plain mode the supplier description alone becomes the text, even when it
					// is empty.
					if (bNoStyles & bNames) oPos.oMember.set_Prop("PosText", sTmp);

					rsProduct.Close();

				} // PurchaseProductPosTexts aus?
				else if (DataTools.gbStrIsNotEmpty(sTmp))
					oPos.oMember.set_Prop("PosText", sTmp);

				// Bei Html-Texten IDs innerhalb des Textes (div und tr) umbenennen, damit der Script dann überbeschrieben werden kann
				sTmpLong = oPos.oMember.get_sProp("PosText", "");
				// IDs and names starting with txtPos or trPos inside the copied HTML are renamed
				// to copy..., so they do not clash with the page's own position elements.
				sTmpLong = StringFunctions.Replace(sTmpLong, "<DIV id=txtPos", "<DIV id=copy", false);
				sTmpLong = StringFunctions.Replace(sTmpLong, "<TR id=trPos", "<TR id=copy", false);
				sTmpLong = StringFunctions.Replace(sTmpLong, " name=\"txtPos", " name=\"copy", false);
				oPos.oMember.set_Prop("PosText", sTmpLong);

				return true;
			}
			catch (Exception exException) {
				oClientInfo.LogSysEvent("Error in Purchase.gbRefreshProductText: " + exException.Message);
				throw exException;
			}
		}

		/// <summary>
		/// setzt die Mengeneinheit mit Hilfe der produktbezogenen Umrechnung um
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPurchasePos">PurchaseOrderPos-Objekt</param>
		/// <param name="sUnit">Mengeneinheit als Zeichenkette</param>
		public static bool gbSetProductUnit(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, string sUnit) {
			// Without the flag the price is recalculated through gbRefreshProductPrice after the
			// unit change.
			return gbSetProductUnit(oClientInfo, oPurchaseOrder, oPurchasePos, sUnit, false);
		}
		/// <summary>
		/// setzt die Mengeneinheit mit Hilfe der produktbezogenen Umrechnung um
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPurchasePos">PurchaseOrderPos-Objekt</param>
		/// <param name="sUnit">Mengeneinheit als Zeichenkette</param>
		/// <param name="bNoPriceRefresh">Es soll der Preis aufgrund der Einheitenänderung und nicht der der Preismaske verwendet werden</param>
		public static bool gbSetProductUnit(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, string sUnit, bool bNoPriceRefresh) {

			int lProductID, lDecimals = 0;
			string sSql, sOldUnit, sBaseUnit;
			decimal cConversion, cOldPrice;
			decimal cBaseQuantity;

			// The old unit is kept so the price can be rescaled from the old unit to the new one
			// later.
			sOldUnit = oPurchasePos.oMember.get_sProp("Unit", "");
			sBaseUnit = oPurchasePos.oMember.get_sProp("BaseUnit", "");
			lProductID = oPurchasePos.oMember.get_lProp("ProductID", 0);
			// A position without a product cannot change its unit and returns false.
			if (lProductID == 0) return false;

			// The base unit always has conversion 1 and takes the product's base decimals.
			if (sUnit == oPurchasePos.oMember.get_sProp("BaseUnit", "")) {
				cConversion = 1;
				lDecimals = DataMethods.glGetDBValue(oClientInfo, "BaseDecimals", "tdProducts", "ProductID=" + lProductID, 0);
			} else {
				sSql = "ProductID=" + lProductID + " AND Unit=" + DataTools.gsStr2Sql(sUnit);
				// -1 marks a unit without a tdProductUnits row; a stored conversion of 0 is
				// treated as 1.
				cConversion = DataMethods.gcGetDBValue(oClientInfo, "UnitConversion", "tdProductUnits", sSql, -1);
				if (cConversion>=0) 
				{
					if(cConversion==0) cConversion =1;
					lDecimals = DataMethods.glGetDBValue(oClientInfo, "UnitDecimals", "tdProductUnits", sSql, 0);
				}
			}

			// Kann über das Ereignis die gewählte Einheit verändert werden?
			var dynData = new DynamicObject();
			dynData.set_Prop("Order", oPurchaseOrder);
			dynData.set_Prop("Pos", oPurchasePos);
			dynData.set_Prop("Unit", sUnit);
			dynData.set_Prop("UnitConversion", cConversion);
			dynData.set_Prop("QuantityDecimals", lDecimals);

			// Handlers may change the unit, conversion and decimals in dynData before they are
			// applied.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPosMethods", "SetProductUnit", "", dynData);

			// Werte neu aus dem dynData-Objekt lesen, für den Fall, dass der Wert geändert wurde
			sUnit = dynData.get_sProp("Unit", "");
			// A handler that removes UnitConversion makes it 0 here, since 0 is the default.
			cConversion = dynData.get_cProp("UnitConversion", 0);
			lDecimals = dynData.get_lProp("QuantityDecimals", 0);

			// A negative conversion, such as -1 for an unknown unit, returns false before the
			// position is changed.
			if (cConversion < 0) return false;

			oPurchasePos.oMember.set_Prop("Unit", sUnit);
			oPurchasePos.oMember.set_Prop("UnitConversion", cConversion);
			oPurchasePos.oMember.set_Prop("QuantityDecimals", lDecimals);
			cBaseQuantity = oPurchasePos.oMember.get_cProp("BaseQuantity", 0);
			// The quantity follows the base quantity: BaseQuantity 24 with conversion 12 and 0
			// decimals gives Quantity 2; with conversion 5, 4.8 rounds to 5 and BaseQuantity
			// becomes 25.
			decimal cNewQuantity = cBaseQuantity / cConversion;
			cNewQuantity = DataTypeFunctions.gcRound(cNewQuantity, lDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
			oPurchasePos.oMember.set_Prop("Quantity", cNewQuantity);
			oPurchasePos.oMember.set_Prop("BaseQuantity", cNewQuantity * cConversion);

			
			// In this mode the price is converted by the unit factor instead of being looked up
			// again.
			if (bNoPriceRefresh) {
				bool bBaseUnitConversionExists = false;
				
				// cConversion is overwritten with the factor between the old and the new unit, and
				// the flag tells whether that factor is given relative to the base unit.
				ProductUnit.gbGetUnitConversion(oClientInfo, lProductID, ref cConversion, ref bBaseUnitConversionExists, sOldUnit, sUnit, sBaseUnit);
				// Der Preis aufgrund der Einheitenumrechnung ist immer in Basiseinheit => auf ausgewählte Einheit umrechnen
				if (cConversion != 1) // Nur wenn ungleich 1 gibt es auch eine Umrechnung
				{
					cOldPrice = oPurchasePos.oMember.get_cProp("Price", 0);

					// Without a base-unit factor the price is multiplied, otherwise divided: price
					// 2 per piece with factor 12 gives 24 when multiplied, or about 0.17 when
					// divided.
					if (!bBaseUnitConversionExists)
						cOldPrice = cOldPrice * cConversion;
					else if (cConversion != 0)
						cOldPrice = cOldPrice / cConversion;
					
					// The converted price is rounded with the position's price decimals, and -1
					// means rounding by the order currency.
					lDecimals = oPurchasePos.oMember.get_lProp("PriceDecimals", 0);
					if (lDecimals == -1)
						cOldPrice = Currencies.gcCurrRound(oClientInfo, cOldPrice, oPurchaseOrder.oMember.get_sProp("CurrUnit", ""));
					else
						cOldPrice = DataTypeFunctions.gcRound(cOldPrice, lDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
					oPurchasePos.oMember.set_Prop("Price", cOldPrice);

				}
				return true;
			}
			else
			{
				// The price lookup uses the new Unit and Quantity stored above.
				return gbRefreshProductPrice(oClientInfo, oPurchaseOrder, oPurchasePos);
			}
		}

		/// <summary>
		/// Stzt das Lieferdatum
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPurchasePos">PurchaseOrderPos-Objekt</param>
		/// <param name="dtDeliveryDate">Lieferdatum</param>
		public static bool gbSetDeliveryDate(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, DateTime dtDeliveryDate) {
			// An invalid date falls back to the order header's delivery date.
			if (DataTypeFunctions.gbDate(dtDeliveryDate) == false) dtDeliveryDate = oPurchaseOrder.oMember.get_dtProp("DeliveryDate", default(DateTime));

			oPurchasePos.oMember.set_Prop("DeliveryDate", dtDeliveryDate);

			// The tax key depends on the delivery date, so it is refreshed on every date change
			// and its result is returned.
			return gbRefreshPosTax(oClientInfo, oPurchaseOrder, oPurchasePos);
		}

		/// <summary>
		/// Setzt den positionsbezogenen Steuerschlüssel für den angegebenen Artikel
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPurchasePos">PurchaseOrderPos-Objekt</param>
		public static bool gbRefreshPosTax(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos) {
			int lProductID, lTax;
			DateTime dtDate;

			lProductID = oPurchasePos.oMember.get_lProp("ProductID", 0);
			// Positions without a product keep their tax key and still count as success.
			if (lProductID == 0) return true;

			// The tax group comes from the product together with the order's taxation, EU tax
			// country and booking period (-1 when not set).
			lTax = Tax.glGetTaxGroup(oClientInfo, false, 
				lProductID, oPurchaseOrder.oMember.get_lProp("Taxation", 0), oPurchaseOrder.oMember.get_sProp("TaxEUCountry", ""), 
				oPurchaseOrder.oMember.get_lProp("BookingPeriod", -1));

			dtDate = oPurchasePos.oMember.get_dtProp("DeliveryDate", default(DateTime));
			// The position date is preferred; an invalid one falls back to the header delivery
			// date.
			if (DataTypeFunctions.gbDate(dtDate) == false) dtDate = oPurchaseOrder.oMember.get_dtProp("DeliveryDate", default(DateTime));

			// The tax key is resolved for the tax group, country and date, so a change of any of
			// them can give another key.
			oPurchasePos.oMember.set_Prop("TaxKey", Tax.glGetTaxKey(oClientInfo, lTax, oPurchaseOrder.oMember.get_sProp("TaxEUCountry", ""), dtDate));

			return true;
		}

		/// <summary>
		/// Rechnet das Positionsgewicht neu
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">Purchase.PurchaseOrderPos-Objekt</param>
		public static bool gbRecalcPosWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos) {
			// Calling with a null order passes null as Order to the RecalcPosWeight event.
			return gbRecalcPosWeight(oClientInfo, oPos, null);
		}

		/// <summary>
		/// Rechnet das Positionsgewicht neu
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">Purchase.PurchaseOrderPos-Objekt</param>
		/// <param name="oOrder">Einkaufsbeleg für zusatzParameter</param>
		public static bool gbRecalcPosWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos, PurchaseOrder oOrder) {
			// Variantengewicht ermitteln
			decimal cWeightS;
			cWeightS = 0;

			// The total is Weight times BaseQuantity, or the sum of the variant weights scaled to
			// the base quantity.
			decimal baseQuantity = oPos.oMember.get_cProp("BaseQuantity", 0);

			if (oPos.oMember.get_bProp("HasVariants", false)) {

				decimal cTmpWeight, cTmpBaseQuantity;
				cTmpWeight = 0;
				decimal cSumTmpBaseQuantity = 0;
				// Example: BaseQuantity 10 with variants 4 at weight 2 and 2 at weight 3 gives 8 +
				// 6 = 14 for 6 units, scaled to 14 × 10 / 6 ≈ 23.33; if the variant quantities add
				// up to 0, Weight × BaseQuantity is used; if they reach or exceed BaseQuantity, no
				// scaling.
				foreach (PurchaseOrderPosVar oTmpPosVar in oPos.Variants) {
					cTmpBaseQuantity = oTmpPosVar.oMember.get_cProp("BaseQuantity", 0);
					cSumTmpBaseQuantity += cTmpBaseQuantity;
					// falls varianten-gewicht = 0 wird artikelgewicht genommen
					cTmpWeight = oTmpPosVar.oMember.get_cProp("VariantWeight", 0);
					// A variant without its own weight uses the position's per-unit weight.
					if (cTmpWeight == 0) cTmpWeight = oPos.oMember.get_cProp("weight", 0);
					cWeightS += cTmpWeight * cTmpBaseQuantity;
				}

				//sind variantnmengen != gesamtmenge?
				if (cSumTmpBaseQuantity == 0)
					cWeightS = oPos.oMember.get_cProp("Weight", 0) * oPos.oMember.get_cProp("BaseQuantity", 0);
				else
					if (cSumTmpBaseQuantity < baseQuantity)
					cWeightS = (cWeightS * baseQuantity) / cSumTmpBaseQuantity;
			}
			else cWeightS = oPos.oMember.get_cProp("Weight", 0) * baseQuantity;

			// WeightS holds the total, while Weight stays the per-unit value.
			oPos.oMember.set_Prop("WeightS", cWeightS);


			DynamicObject eventObject = new DynamicObject();
			eventObject.set_Prop("Order", oOrder);
			eventObject.set_Prop("Pos", oPos);
			// The event result is ignored; the method returns true in every case.
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderPosMethods", "RecalcPosWeight", "", eventObject);

			return true;
		}

		/// <summary>
		/// Ermittelt das Positionsgewicht (Produkt und Varianten-Gewicht)
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		public static bool gbRefreshPosWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos) {
			// Produktgewicht ermitteln
			Recordset rsTmpRecord2 = DataMethods.grsGetDBRecordset(oClientInfo, "WeightUnit,ProductWeight,ProductNetWeight", "tdProducts",
																   "ProductID=" + oPos.oMember.get_lProp("ProductID", 0));

			// Gross product weight is preferred and net weight is the fallback; an unknown product
			// leaves Weight and WeightUnit unchanged.
			if (!rsTmpRecord2.EOF) {
				decimal prodWeight = rsTmpRecord2.get_Item(1).cValue;
				if (prodWeight == 0) prodWeight= rsTmpRecord2.get_Item(2).cValue;
				oPos.oMember.set_Prop("WeightUnit", rsTmpRecord2.get_Item(0).sValue);
				oPos.oMember.set_Prop("Weight", prodWeight);
			}

			// The variant weights are refreshed as well, so a following gbRecalcPosWeight uses
			// current values.
			gbRefreshPosVariantsWeight(oClientInfo, oPos);

			return true;
		}

		/// <summary>
		/// Ermittelt das Positionsgewicht der Variantenwerte einer Position
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		public static bool gbRefreshPosVariantsWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos) {

			decimal cTmpWeight;

			// evtl noch Varianten-Gewicht ermitteln
			if (oPos.oMember.get_bProp("HasVariants", false)) {
				foreach (PurchaseOrderPosVar oPosVar in oPos.Variants) {
					// Each variant's weight is read with a parameterized query by VariantID, gross
					// first.
					cTmpWeight = DataMethods.gcGetDBValuePQ(
						oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=@VariantID",
						new QueryParams("VariantID", oPosVar.oMember.get_lProp("VariantID", 0)));

					// falls varianten-gewicht = 0 wird artikelgewicht genommen
					if (cTmpWeight == 0) cTmpWeight = DataMethods.gcGetDBValuePQ(
						oClientInfo, "VariantNetWeight", "tdProductVariants", "VariantID=@VariantID",
						new QueryParams("VariantID", oPosVar.oMember.get_lProp("VariantID", 0)));

					// A variant with neither gross nor net weight gets 0, which gbRecalcPosWeight
					// replaces with the position weight.
					oPosVar.oMember.set_Prop("VariantWeight", cTmpWeight);
				}
			}
			return true;
		}


		/// <summary>
		/// Setzt die Produktattribute einer Bestellposition
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oPurchasePos">PurchaseOrderPos-Objekt</param>
		public static bool mbSetProductAttributes(ClientInfo oClientInfo, PurchaseOrderPos oPurchasePos) {

			Recordset rsAttributes, rsAttributeValues;
			string sSql, sName, sProductAttributeList;


			// Collects the names of all attributes defined for entity 4100; they are the only
			// attributes copied to the position.
			rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeName", "tdAttributeTargets", "AttributeEntity=4100");
			sProductAttributeList = "";

			//Produktattributsliste aufbauen
			while (!rsAttributes.EOF) {
				// Names are joined with "$;$" so whole names can be matched: Color and Size give
				// "$;$Color$;$Size$;$" after the closing delimiter below.
				sProductAttributeList += "$;$" + rsAttributes.get_Item(0).sValue;
				rsAttributes.MoveNext();
			}

			//falls keine Attribute vorhanden sind springe aus Methode
			if (DataTools.gbStrIsEmpty(sProductAttributeList)) return true;
			// The closing delimiter lets the last name match the same "$;$name$;$" pattern as the
			// others.
			sProductAttributeList += "$;$";

			//Produktattributwerte holen
			sSql = "EntityID=2000 AND RecordID=" + oPurchasePos.oMember.get_lProp("ProductID", 0);
			// Attribute values of the product are kept as columns of one row in tdAttributeValues.
			rsAttributeValues = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", sSql);

			//falls keine Produktattributswerte vorhanden sind springe aus Methode
			if (rsAttributeValues.EOF) return true;

			// Only the first row's columns are read.
			foreach (Field oField in rsAttributeValues.Fields) {
				sName = StringFunctions.LCase(oField.Name);

				if (StringFunctions.Left(sName, 5) == "attr_") {
					// Strips the five-letter prefix, since Mid counts from 1.
					sName = StringFunctions.Mid(sName, 6);

					// A match sets the position property "Attribute_" plus the lower-cased name to
					// the raw column value.
					if (StringFunctions.InStr(-1, sProductAttributeList, "$;$" + sName + "$;$", false) > 0) oPurchasePos.oMember.set_Prop("Attribute_" + sName, oField.Value);
				}
			}

			return true;
		}

		/// <summary>
		/// Errechnet den Liefertermin einer Position
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder">Bestellung</param>
		/// <param name="oPos">Position</param>
		/// <param name="bRefreshTax">Steuerschlüssel neu ermitteln</param>
		public static bool gbCalcProductDeliveryDate(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPos, bool bRefreshTax) {

			int lOutput, lProcurementTime;
			// Stays at MinValue unless the setting is -1, in which case the procurement days are
			// added to the booking date; the checks below then raise it to the order date or the
			// header delivery date.
			DateTime dtOutputDate = DateTime.MinValue;

			//Berechnung aktiviert
			int lCalc = GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseAddProcurementTime", null);
			// A setting of 0 turns the calculation off and leaves DeliveryDate unchanged.
			if(lCalc == 0) return true;

			//Nur fuer Belegarten mit StateOutput=1
			lOutput = DataMethods.glGetDBValue(oClientInfo, "StateOutput",
				"tdPurchaseOrderTypes", "OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0).ToString(), 0);
			// Only order types with StateOutput 1 get a date. The procurement time comes from the
			// supplier entry, or from the product master when that is 0. The result is the latest
			// of booking date plus days, order date and header delivery date: booking date + 14
			// days before both header dates gives the later header date.
			if(lOutput != 1) return true;

			//Wiederbeschaffungszeit des des Artikels
			lProcurementTime = DataMethods.glGetDBValue(oClientInfo, "ProcurementTime",
				"tdProductSuppliers", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0).ToString() +
				" AND SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0), 0);
			//Artikel aus Stammdatenblatt?
			if(lProcurementTime == 0) lProcurementTime = DataMethods.glGetDBValue(oClientInfo, "ProcurementTime",
				"tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0).ToString(), 0);

			//Buchungsdatum setzen
			if(lCalc == -1) dtOutputDate = oClientInfo.oClientProperties.dtBookingDate.AddDays(lProcurementTime);
			//Prüfung Auftragsdatum <= ausgerechnetem Versanddatum - damit liefertermin nicht vor auftragsdatum liegt
			if(dtOutputDate < oPurchaseOrder.oMember.get_dtProp("OrderDate", default(DateTime))) dtOutputDate = oPurchaseOrder.oMember.get_dtProp("OrderDate", default(DateTime));
			//Prüfung Liefertermin des Auftrags <= ausgerechnetem Versanddatum
			if(dtOutputDate < oPurchaseOrder.oMember.get_dtProp("DeliveryDate", default(DateTime))) dtOutputDate = oPurchaseOrder.oMember.get_dtProp("DeliveryDate", default(DateTime));
			//Setzte Lieferdatum und Steuerschlüssel
			if(bRefreshTax) gbSetDeliveryDate(oClientInfo, oPurchaseOrder, oPos, dtOutputDate);
			else oPos.oMember.set_Prop("DeliveryDate", dtOutputDate);

			// With bRefreshTax the date is set through gbSetDeliveryDate, which also refreshes the
			// tax key; otherwise only the date is stored.
			return true;
		}

		/// <summary>
		/// Ermittelt die Produktattribute anhand einer PosID
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		public static bool gbRefreshProductAttributes(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos) {

			// Same outcome as mbSetProductAttributes, but each attribute column is checked on its
			// own against tdAttributeTargets.
			Recordset rsAttributeValues = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues",
				"EntityID=2000 AND RecordID=" + oPos.oMember.get_lProp("ProductID", 0));

			// A product without a value row leaves the position's attributes as they are.
			if (rsAttributeValues.EOF) return true;

			string ProductAttributeNameInDB;
			foreach (Field oField in rsAttributeValues.Fields) {
				ProductAttributeNameInDB = oField.Name.ToLower();
				// The prefix test is case-insensitive, while the stored name keeps the column's
				// case.
				if (!ProductAttributeNameInDB.StartsWith("attr_")) continue;
				string ProductAttributeName = oField.Name.Substring(5);
				// Columns whose attribute is not defined for entity 4100 are skipped.
				if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAttributeTargets", "AttributeName=" + DataTools.gs2Sql(ProductAttributeName) + " AND AttributeEntity=4100"))
					continue;
				oPos.oMember.set_Prop("Attribute_" + ProductAttributeName, oField.Value);
			}
			return true;
		}

		/// <summary>
		/// Setzt einige Basisdaten neu, wenn in der Position ein neuer Artikel gesetzt wird und der Rest durch den Benutzer noch leer ist
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oOrder">PurchaseOrder-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		public static bool gbRefreshProductDetails(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos) {
			// Master data fields copied again when the user picks a new product; each name must be
			// a tdProducts column, since the list is joined into the select.
			string[] cArrProductFields = new string[] {"ManufacturerNumber", "Taxation", "CostCenter","CostObjective", "ExpenseCode", 
				"PurchaseAccountID","NotCashDiscountable","QuantityFormula"};

			int lProductID = oPos.oMember.get_lProp("ProductID", 0);
			// No product, or an unknown product, leaves the position unchanged and still returns
			// true.
			if (lProductID == 0) return true;

			var rsProduct = DataMethods.grsGetDBRecordset(oClientInfo, String.Join(",", cArrProductFields), "tdProducts", "ProductID=" + lProductID);
			if (rsProduct.EOF) return true;

			foreach (Field oField in rsProduct.Fields) {
				string fieldName = oField.Name;
				switch(fieldName) {
					// Same mapping as in gbSetProduct: -1 and 3 become -1, everything else 0.
					case "NotCashDiscountable":
						//value can be 0,-1,2 or 3
						if (oField.lValue == -1 || oField.lValue == 3)
							oPos.oMember.set_Prop(fieldName, -1);
						else
							oPos.oMember.set_Prop(fieldName, 0);
						break;
					default:
						// Other fields are copied with their raw database value, not as strings.
						oPos.oMember.set_Prop(fieldName, oField.Value);
						break;
				}
			}

			// Runs last so the project's cost center and cost objective override the product's
			// when the project settings require it.
			gbSetProjectPosData(oClientInfo, oOrder, oPos);

			return true;
		}

		// Textbausteine als einzelne Werte uebergeben, da ein Array als Parameter bei einer Webanwendung zu Problemen fuehrt
		public static bool gbAddOrderPosTexts(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos, string sTextIDs) {
			// IDs come in as one semicolon-separated string, for example "12;15".
			string[] aTextIDs = StringFunctions.Split(sTextIDs, ";");
			int lTextID;
			string sPosText = oPos.oMember.get_sProp("PosText", "");
			string sText;

			for (int i = 0; i <= aTextIDs.Length - 1; i++) {
				// Entries that convert to 0, such as empty parts from a trailing semicolon, are
				// skipped.
				lTextID = DataTypeFunctions.glCInt(aTextIDs[i]);
				if (lTextID != 0) {
					sText = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderPosTexts", "TextID=" + lTextID);

					// Text modules not starting with "<div>" (case-insensitive) are wrapped in
					// one, so "Hello" becomes "<div>Hello</div>".
					if (StringFunctions.LCase(StringFunctions.Left(sText, 5)) != "<div>")
						sText = "<div>" + sText + "</div>";

					// Modules are appended in the order given, after any text already on the
					// position.
					sPosText += sText;
				}
			}

			oPos.oMember.set_Prop("PosText", sPosText);

			return true;
		}

		/// <summary>
		/// Liefert ein Purchase.PurchaseOrderPos-Objekt zurueck
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="lOrderID"></param>
		/// <param name="lOrderPosID"></param>
		public static PurchaseOrderPos goGetPosition(ClientInfo oClientInfo, int lOrderID, int lOrderPosID) {
			// Auftrag ermitteln
			PurchaseOrder oPurchaseOrder = new PurchaseOrder();
			// The order is loaded by ID each time; a failed load gives null.
			if (!oPurchaseOrder.gbLoad(oClientInfo, lOrderID, false)) return null;

			return goGetPosition(oClientInfo, oPurchaseOrder, lOrderPosID);
		}

		/// <summary>
		/// Liefert ein Purchase.PurchaseOrderPos-Objekt zurueck
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oPurchaseOrder"></param>
		/// <param name="lOrderPosID"></param>
		public static PurchaseOrderPos goGetPosition(ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, int lOrderPosID) {
			//Position suchen
			foreach (PurchaseOrderPos oPurchaseOrderPos in oPurchaseOrder.Positions) {
				// Returns the first position with that OrderPosID, or null when none matches.
				if (oPurchaseOrderPos.oMember.get_lProp("OrderPosID", 0) == lOrderPosID) {
					return oPurchaseOrderPos;
				}
			}
			return null;
		}

		/// <summary>
		/// Setzt einige Projekt-Positions-bezogenen Werte
		/// </summary>
		/// <param name="oClientInfo">ClientInfo-Objekt</param>
		/// <param name="oOrder">Einkauf</param>
		/// <param name="oPos">Einkaufsposition</param>
		public static bool gbSetProjectPosData(ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos) {
			int iProjectID = oOrder.oMember.get_lProp("ProjectID", 0);
			int iCostCenter, iCostObjective;
			// Orders without a project leave the position unchanged.
			if (iProjectID == 0) return true;

			int iCheck;
			// Kostenstelle setzen
			iCheck = GeneralProperties.glGetGeneralProperty(oClientInfo, "Projects_CostCenterPurchaseOrders", null);
			// Only values 2 and 3 copy the project's cost center; other positive values read it
			// without using it, and 0 or less skip it.
			if (iCheck > 0) {
				iCostCenter = DataMethods.glGetDBValue(oClientInfo, "CostCenter", "tdProjects", "ProjectID=" + iProjectID, 0);
				if (iCostCenter != 0) {
					if (iCheck == 2 || iCheck == 3) {
						// A project cost center of 0 never overwrites the position's value.
						oPos.oMember.set_Prop("CostCenter", iCostCenter);
					}
				}
			}

			// Kostenträger setzen
			iCheck = GeneralProperties.glGetGeneralProperty(oClientInfo, "Projects_CostObjectivePurchaseOrders", null);
			// Same rule for the cost objective: values 2 and 3 copy a non-zero project cost
			// objective.
			if (iCheck > 0) {
				iCostObjective = DataMethods.glGetDBValue(oClientInfo, "CostObjective", "tdProjects", "ProjectID=" + iProjectID, 0);
				if (iCostObjective != 0) {
					if (iCheck == 2 || iCheck == 3) {
						oPos.oMember.set_Prop("CostObjective", iCostObjective);
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Ermittelt das Positionsgewicht (Produkt und Varianten-Gewicht)
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		public static bool gbReadPosNetWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos) {
			// Produktgewicht ermitteln
			Recordset rsTmpRecord2 = DataMethods.grsGetDBRecordset(oClientInfo, "WeightUnit,ProductWeight,ProductNetWeight", "tdProducts", "ProductID=" + oPos.oMember.get_lProp("ProductID", 0));

			if (!rsTmpRecord2.EOF) {
				// The reverse of gbRefreshPosWeight: net weight is preferred and gross weight is
				// the fallback.
				decimal prodWeight = rsTmpRecord2.get_Item(2).cValue;
				if (prodWeight == 0) prodWeight = rsTmpRecord2.get_Item(1).cValue;
				oPos.oMember.set_Prop("NetWeightUnit", rsTmpRecord2.get_Item(0).sValue);
				// Stored as NetWeight and NetWeightUnit, separate from the gross Weight
				// properties.
				oPos.oMember.set_Prop("NetWeight", prodWeight);
			}

			// Variant net weights are read too, so gbRecalcPosNetWeight can use them.
			gbReadPosVariantsNetWeight(oClientInfo, oPos);

			return true;
		}

		/// <summary>
		/// Ermittelt das Positionsgewicht (Produkt und Varianten-Gewicht)
		/// </summary>
		/// <param name="oClientInfo">wfClientInfo-Objekt</param>
		/// <param name="oPos">PurchaseOrderPos-Objekt</param>
		public static bool gbReadPosVariantsNetWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos) {

			decimal cTmpWeight;

			// evtl noch Varianten-Gewicht ermitteln
			if (oPos.oMember.get_bProp("HasVariants", false)) {
				foreach (PurchaseOrderPosVar oPosVar in oPos.Variants) {
					// Variant net weight first, gross weight as fallback, read per VariantID.
					cTmpWeight = DataMethods.gcGetDBValuePQ(
						oClientInfo, "VariantNetWeight", "tdProductVariants", "VariantID=@VariantID",
						new QueryParams("VariantID", oPosVar.oMember.get_lProp("VariantID", 0)));

					// falls varianten-gewicht = 0 wird artikelgewicht genommen
					if (cTmpWeight == 0) cTmpWeight = DataMethods.gcGetDBValuePQ(
						oClientInfo, "VariantWeight", "tdProductVariants", "VariantID=@VariantID",
						new QueryParams("VariantID", oPosVar.oMember.get_lProp("VariantID", 0)));

					// A variant with no weight at all gets 0, and gbRecalcPosNetWeight then uses
					// the position's NetWeight.
					oPosVar.oMember.set_Prop("VariantNetWeight", cTmpWeight);
				}
			}
			return true;
		}

		/// <summary>
		/// Same calculation as gbRecalcPosWeight but on NetWeight and VariantNetWeight; no event is
		/// raised. Example: BaseQuantity 10, variants 5 at net 1 and 0 at net 4 give 5 for 5 units,
		/// scaled to 5 × 10 / 5 = 10.
		/// </summary>
		public static bool gbRecalcPosNetWeight(ClientInfo oClientInfo, PurchaseOrderPos oPos) {

			decimal cWeightS;
			cWeightS = 0;

			decimal baseQuantity = oPos.oMember.get_cProp("BaseQuantity", 0);

			if (oPos.oMember.get_bProp("HasVariants", false)) {
				decimal cTmpWeight, cTmpBaseQuantity;

				cTmpWeight = 0;
				decimal cSumTmpBaseQuantity = 0;

				foreach (PurchaseOrderPosVar oTmpPosVar in oPos.Variants) {
					cTmpBaseQuantity = oTmpPosVar.oMember.get_cProp("BaseQuantity", 0);
					cSumTmpBaseQuantity += cTmpBaseQuantity;
					// falls varianten-gewicht = 0 wird artikelgewicht genommen
					cTmpWeight = oTmpPosVar.oMember.get_cProp("VariantNetWeight", 0);
					// A variant without its own net weight uses the position's net weight per
					// unit.
					if (cTmpWeight == 0) cTmpWeight = oPos.oMember.get_cProp("NetWeight", 0);
					cWeightS += cTmpWeight * cTmpBaseQuantity;
				}


				//sind variantnmengen != gesamtmenge?
				if (cSumTmpBaseQuantity == 0)
					cWeightS = oPos.oMember.get_cProp("NetWeight", 0) * oPos.oMember.get_cProp("BaseQuantity", 0);
				else
					if (cSumTmpBaseQuantity < baseQuantity)
					cWeightS = (cWeightS * baseQuantity) / cSumTmpBaseQuantity;
			}
			else cWeightS = oPos.oMember.get_cProp("NetWeight", 0) * baseQuantity;

			// NetWeightS holds the net total, next to WeightS for the gross total.
			oPos.oMember.set_Prop("NetWeightS", cWeightS);

			return true;
		}
	}
}
