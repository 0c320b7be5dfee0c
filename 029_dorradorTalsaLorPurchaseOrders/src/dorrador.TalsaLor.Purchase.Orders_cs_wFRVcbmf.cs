/*
 * Converts purchase order positions' variant and serial number data to and from the XML that
 * VariantInfo reads and writes, and keeps the position quantities and prices in step with it.
 * gsGetStockVariantXml builds that XML from a position's variants and the order type.
 * gbSetStockVariantXml and gbSetStockVariantXmlNewPos parse it back into PurchaseOrderPosVar
 * entries, converting each quantity to the position's unit. With variant prices or split resource
 * lists, the NewPos variant creates one position per variant. PurchaseOrderPosVarTools groups
 * variant quantities by their main variant, summing the own position's variants and the other
 * positions under the same MainPosID, for planning and for open quantities. PurchaseOrderPosVar
 * and PurchaseOrderTax write themselves as XML fragments.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.Purchase.Orders
{
	public class PurchaseOrderPosTools
	{

		/// <summary>
		/// Shorter form that passes bNewPos as false, so the ShowSingle lookup on VariantPrices can
		/// run.
		/// </summary>
		public static string gsGetStockVariantXml( ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, bool bOnlyConfigs = false )
		{
			return gsGetStockVariantXml( oClientInfo, oPurchaseOrder, oPurchasePos, bOnlyConfigs, false );
		}

		/// <summary>
		/// Returns an empty string when the position has neither variants nor serial numbers, or
		/// when the order type cannot be initialised. Otherwise it returns the VariantInfo XML with
		/// CRLF removed.
		/// </summary>
		public static string gsGetStockVariantXml( ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, bool bOnlyConfigs, bool bNewPos )
		{
			VariantInfo oConfigInfo;
			VariantInfoPos oConfigPos;
			PurchaseOrderType oPurchaseOrderType;
			bool bNew;

			DynamicObject oPos = oPurchasePos.oMember;
			if ((int) oPos.get_lProp( "HasVariants", 0 ) == 0 && (int) oPos.get_lProp( "HasSerialNumbers", 0 ) == 0 )
				return "";

			oPurchaseOrderType = new PurchaseOrderType();
			if (!oPurchaseOrderType.gbInit( oClientInfo, (int) oPurchaseOrder.oMember.get_lProp( "OrderType", 0 ) ))
				return "";

			oConfigInfo = new VariantInfo();
			oConfigInfo.oMember.set_Prop( "PurchaseOrderID", (object) oPurchaseOrder.lOrderID );
			oConfigInfo.oMember.set_Prop( "PurchaseOrderPosID", (object) oPos.get_lProp( "OrderPosID", 0 ) );
			oConfigInfo.oMember.set_Prop( "ProductID", (object) oPos.get_lProp( "ProductID", 0 ) );
			oConfigInfo.oMember.set_Prop( "ProductNumber", (object) oPos.get_sProp( "ProductNumber", "" ) );
			oConfigInfo.oMember.set_Prop( "Matchcode", (object) oPos.get_sProp( "Name1", "" ) );
			oConfigInfo.oMember.set_Prop( "Quantity", (object) oPos.get_cProp( "Quantity", Decimal.Zero ) );
			oConfigInfo.oMember.set_Prop( "Unit", (object) oPos.get_sProp( "Unit", "" ) );
			oConfigInfo.oMember.set_Prop( "UnitDecimals", (object) oPos.get_lProp( "QuantityDecimals", 0 ) );
			oConfigInfo.oMember.set_Prop( "HasVariants", (object) oPos.get_lProp( "HasVariants", 0 ) );
			oConfigInfo.oMember.set_Prop( "HasSerialNumbers", (object) oPos.get_lProp( "HasSerialNumbers", 0 ) );
			oConfigInfo.oMember.set_Prop( "WarehouseID", (object) oPos.get_lProp( "WarehouseID", 0 ) );
			// A nonzero DefaultWarehouse on the order replaces the position's own WarehouseID.
			if ((int) oPurchaseOrder.oMember.get_lProp( "DefaultWarehouse", 0 ) != 0)
				oConfigInfo.oMember.set_Prop( "WarehouseID", (object) oPurchaseOrder.oMember.get_lProp( "DefaultWarehouse", 0 ) );

			// These three flags come from the sign of lWarehouseStock. With a positive value,
			// AddQuantity and ShowAllVariants are 1 and DisableSerialNumbers is 0. With zero, only
			// DisableSerialNumbers is 1. With a negative value, only ShowAllVariants is 1.
			oConfigInfo.oMember.set_Prop( "AddQuantity", (object) DataTypeFunctions.glCInt( (object) (oPurchaseOrderType.lWarehouseStock > 0) ) );
			oConfigInfo.oMember.set_Prop( "DisableSerialNumbers", (object) DataTypeFunctions.glCInt( (object) (oPurchaseOrderType.lWarehouseStock == 0) ) );
			oConfigInfo.oMember.set_Prop( "ShowAllVariants", (object) DataTypeFunctions.glCInt( (object) (oPurchaseOrderType.lWarehouseStock != 0) ) );
			
			oConfigInfo.oMember.set_Prop( "PosID", (object) oPos.get_lProp( "StockPosID", 0 ) );

			// The stock direction starts as "negative warehouse stock" and is flipped by a
			// negative position quantity. For example, lWarehouseStock 1 with Quantity -5 gives
			// true and MovementTypeID 16, and lWarehouseStock 1 with Quantity 5 gives 15.
			bool bConversion = oPurchaseOrderType.lWarehouseStock < 0;
			if ((decimal) oPos.get_cProp( "Quantity", Decimal.Zero ) < Decimal.Zero )
				bConversion = !bConversion;

			if (bConversion)
				oConfigInfo.oMember.set_Prop( "MovementTypeID", (object) 16 );
			else
				oConfigInfo.oMember.set_Prop( "MovementTypeID", (object) 15 );

			oConfigInfo.oMember.set_Prop( "ShowSingle", (object) 0 );
			// ShowSingle becomes -1 only for an existing position whose product has a nonzero
			// VariantPrices value. For new positions it stays 0.
			if (!bNewPos && (int) DataMethods.glGetDBValue( oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + oPos.get_lProp( "ProductID", 0 ).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) != 0)
				oConfigInfo.oMember.set_Prop( "ShowSingle", (object) (-1) );

			// bNew turns true as soon as any variant carries a serial number. That re-enables
			// serial numbers and shows all variants below, overriding the values set from the
			// order type.
			bNew = false;
			foreach (PurchaseOrderPosVar oConfig in oPurchasePos.Variants) {
				oConfigPos = new VariantInfoPos();
				oConfigPos.cQuantity = oConfig.oMember.get_cProp( "Quantity", Decimal.Zero );
				oConfigPos.lVariantID = oConfig.oMember.get_lProp( "VariantID", 0 );
				// Each variant's description is looked up separately in tdProductVariants, so one
				// query runs per variant.
				oConfigPos.sVariantDesc = DataMethods.gsGetDBValue( oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + oConfigPos.lVariantID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
				foreach (object sn in oConfig.SerialNumbers) {
					oConfigPos.IdentGroups.Add( sn );
					bNew = true;
				}
				oConfigInfo.VariantPositions.Add( oConfigPos );
			}

			if (bNew) {
				oConfigInfo.oMember.set_Prop( "DisableSerialNumbers", (object) 0 );
				oConfigInfo.oMember.set_Prop( "ShowAllVariants", (object) (-1) );
			}

			return StringFunctions.Replace( oConfigInfo.sXML( bOnlyConfigs ), StringFunctions.vbCrLf(), "" );
		}

		/// <summary>
		/// Returns false, leaving the position untouched, when it has neither variants nor serial
		/// numbers or when the XML cannot be parsed. Variants are cleared only after a successful
		/// parse.
		/// </summary>
		public static bool gbSetStockVariantXml( ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oPurchasePos, string sXmlVar )
		{
			VariantInfo oConfigInfo;
			PurchaseOrderPosVar oPurchasePosVar;
			decimal cQuantity = 0, cBaseQuantity = 0;
			bool bPriceVariants;
			string sUnitVariant, sUnitPos, sBaseUnitPos;
			decimal cConversionVariant = default(Decimal), cConversionPos, cTotalQty = 0, cTotalBaseQty = 0;

			DynamicObject oPos = oPurchasePos.oMember;
			if ((int) oPos.get_lProp( "HasVariants", 0 ) == 0 && (int) oPos.get_lProp( "HasSerialNumbers", 0 ) == 0 )
				return false;

			// Read before the loop so the price refresh at the end knows whether the product
			// prices by variant.
			bPriceVariants = DataMethods.glGetDBValue( oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + oPos.get_lProp( "ProductID", 0 ).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) != 0;

			oConfigInfo = new VariantInfo();
			if (!oConfigInfo.bSetXml( sXmlVar ))
				return false;

			oPurchasePos.gClearVariants();

			sUnitPos = oPos.get_sProp( "Unit", "" );
			sBaseUnitPos = oPos.get_sProp( "BaseUnit", "" );
			foreach (VariantInfoPos oConfig in oConfigInfo.VariantPositions) {
				oPurchasePosVar = new PurchaseOrderPosVar();
				oPurchasePosVar.oMember.set_Prop( "VariantID", (object) oConfig.lVariantID );

				foreach (object sn in oConfig.IdentGroups)
					oPurchasePosVar.SerialNumbers.Add( sn );

				cQuantity = oConfig.cQuantity;
				// The unit comes from the VariantInfo header and not from each variant, so every
				// variant in the XML is converted with the same unit.
				sUnitVariant = oConfigInfo.oMember.get_sProp( "Unit", "" );
				// Each quantity is first brought to the base unit. A variant unit equal to
				// BaseUnit needs no factor. A unit equal to the position's Unit uses its
				// UnitConversion. Any other unit uses the factor stored in tdProductUnits. A
				// factor of zero or less counts as 1.
				if (sUnitVariant == sBaseUnitPos) {
					cBaseQuantity = cQuantity;
				} else if (sUnitVariant == sUnitPos) {
					cConversionVariant = (decimal) oPos.get_cProp( "UnitConversion", Decimal.Zero );
					if (cConversionVariant <= Decimal.Zero)
						cConversionVariant = Decimal.One;
					cBaseQuantity = cQuantity * cConversionVariant;
				} else {
					cConversionVariant = DataMethods.gcGetDBValue( oClientInfo, "UnitConversion", "tdProductUnits", "ProductID=" + oPos.get_lProp( "ProductID", 0 ).ToString() + " AND Unit=" + DataTools.gsStr2Sql( sUnitVariant ), Decimal.Zero, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
					if (cConversionVariant <= Decimal.Zero)
						cConversionVariant = Decimal.One;
					cBaseQuantity = cQuantity * cConversionVariant;
				}

				// The base quantity is then converted back into the position's unit, rounded to
				// QuantityDecimals, and the base quantity is recomputed from the rounded value.
				// For example, 5 units with factor 5 give base 25. With position factor 12 and 2
				// decimals this becomes 2.08, and base 24.96.
				cConversionPos = (decimal) oPos.get_cProp( "UnitConversion", Decimal.Zero );
				if (cConversionPos <= Decimal.Zero)
					cConversionPos = Decimal.One;
				cQuantity = cBaseQuantity / cConversionPos;
				cQuantity = DataTypeFunctions.gcRound( cQuantity, (int) oPos.get_lProp( "QuantityDecimals", 0 ), DataTypeFunctions.wfEnumRoundMode.wfRoundMathematical );
				cBaseQuantity = cQuantity * cConversionPos;

				oPurchasePosVar.oMember.set_Prop( "Quantity", (object) cQuantity );
				oPurchasePosVar.oMember.set_Prop( "BaseQuantity", (object) cBaseQuantity );

				cTotalQty += cQuantity;
				cTotalBaseQty += cBaseQuantity;

				oPurchasePos.Variants.Add( oPurchasePosVar );
			}

			// The totals are summed from the variant quantities, and the position keeps its sign.
			// A negative position receives the negated totals, so a return position stays
			// negative.
			if ((decimal) oPos.get_cProp( "Quantity", Decimal.Zero ) >= Decimal.Zero) {
				oPos.set_Prop( "Quantity", (object) cTotalQty );
				oPos.set_Prop( "BaseQuantity", (object) cTotalBaseQty );
			} else {
				oPos.set_Prop( "Quantity", (object) (-cTotalQty) );
				oPos.set_Prop( "BaseQuantity", (object) (-cTotalBaseQty) );
			}

			// The price is refreshed only for variant-priced products whose price was not set by
			// hand. The weight is refreshed in every successful call.
			if (bPriceVariants && !oPos.get_bProp( "PriceManual", false ))
				PurchaseOrderPosMethods.gbRefreshProductPrice( oClientInfo, oPurchaseOrder, oPurchasePos );

			PurchaseOrderPosMethods.gbRefreshPosVariantsWeight( oClientInfo, oPurchasePos );
			return true;
		}

		/// <summary>
		/// Resets all three flags, then sets them from the product's dimension rows. A row with
		/// DimensionType 2 sets bHasSerialNumbers. Any other row sets bHasVariants, and also
		/// bHasMainVariants when Mandetory is nonzero. It returns true in every case.
		/// </summary>
		public static bool gbGetProductVariantInfo( ClientInfo oClientInfo, int lProductID, ref bool bHasVariants, ref bool bHasMainVariants, ref bool bHasSerialNumbers )
		{
			Recordset rs;

			bHasVariants = false;
			bHasMainVariants = false;
			bHasSerialNumbers = false;

			rs = DataMethods.grsGetDBRecordset( oClientInfo, "DimensionType,Mandetory", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID", "ProductID=" + lProductID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
			while (!rs.EOF) {
				if (rs.get_Fields( "DimensionType" ).lValue == 2)
					bHasSerialNumbers = true;
				else {
					bHasVariants = true;
					if (rs.get_Fields( "Mandetory" ).lValue != 0)
						bHasMainVariants = true;
				}
				rs.MoveNext();
			}
			rs.Close();
			return true;
		}

		/// <summary>
		/// Works like gbSetStockVariantXml, but can also add positions to the order. One position
		/// per variant is created when the product prices by variant, or when its type is a
		/// resource list and the general property OrderSplitComponentVariantPos is set. Otherwise
		/// every variant goes onto oFirstPos.
		/// </summary>
		public static bool gbSetStockVariantXmlNewPos( ClientInfo oClientInfo, PurchaseOrder oPurchaseOrder, PurchaseOrderPos oFirstPos, string sXmlVar )
		{
			VariantInfo oConfigInfo;
			PurchaseOrderPosVar oPurchasePosVar;
			decimal cQuantity = 0, cBaseQuantity = 0;
			bool bPriceVariants, bResourceList;
			string sUnitVariant, sUnitPos, sBaseUnitPos;
			decimal cConversionVariant = default(Decimal), cConversionPos, cTotalQty = 0, cTotalBaseQty = 0;
			PurchaseOrderPos oPurchasePos;


			DynamicObject oPos = oFirstPos.oMember;
			if ((int) oPos.get_lProp( "HasVariants", 0 ) == 0 && (int) oPos.get_lProp( "HasSerialNumbers", 0 ) == 0 )
				return false;

			int ProductID = (int) oPos.get_lProp( "ProductID", 0 );
			bPriceVariants = DataMethods.glGetDBValue( oClientInfo, "VariantPrices", "tdProducts", "ProductID=" + ProductID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient ) != 0;
			bResourceList = DataMethods.gbGetDBValue( oClientInfo, "pt.IsResourceList", "tdProductTypes pt INNER JOIN tdProducts p ON pt.ProductTypeID=p.ProductType", "p.ProductID=" + ProductID, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
			// bResourceList stays true only when both the product type flag and the general
			// property are set.
			if (bResourceList)
				bResourceList = GeneralProperties.gbGetGeneralProperty( oClientInfo, "OrderSplitComponentVariantPos", false );

			oConfigInfo = new VariantInfo();
			if (!oConfigInfo.bSetXml( sXmlVar ))
				return false;

			DynamicObject oParams = new DynamicObject();
			oParams.set_Prop( "Order", (object) oPurchaseOrder );
			oParams.set_Prop( "FirstPos", (object) oFirstPos );
			oParams.set_Prop( "XmlVar", (object) sXmlVar );
			oParams.set_Prop( "VariantPrices", (object) bPriceVariants );
			oParams.set_Prop( "VarInfo", (object) oConfigInfo );
			// Handlers of the before event receive the order, the position, the XML and the parsed
			// VariantInfo. Setting ExitEvent makes the method return true without changing
			// anything.
			SysEvents.gbRaiseBeforeEventObject( oClientInfo, "PurchaseOrderPos", "SetStockVariantXmlNewPos", "", (object) oParams );
			if (oParams.get_bProp( "ExitEvent", false ))
				return true;

			oFirstPos.gClearVariants();

			int PosIndex = -1;
			string PosNumber = "";
			// PosIndex ends as the number of positions up to and including oFirstPos. For example,
			// when oFirstPos is the third position it is 3. If that is not below the position
			// count, -1 is used instead.
			if (bPriceVariants) {
				PosIndex = 1;
				foreach (PurchaseOrderPos oOrderPos in oPurchaseOrder.Positions) {
					if (oOrderPos == oFirstPos)
						break;
					PosIndex++;
				}
				if (!(PosIndex < oPurchaseOrder.Positions.lCount()))
					PosIndex = -1;

				// With a PosNumber, each new position takes the number that follows the previous
				// one. Without a PosNumber, it asks the order for its next number.
				PosNumber = oFirstPos.oMember.get_sProp( "PosNumber", "" );
			}

			bool bFirst = true;
			foreach (VariantInfoPos oConfig in oConfigInfo.VariantPositions) {
				// The first variant always reuses oFirstPos. Later variants also reuse it unless
				// the order is being split by variant prices or a resource list.
				if (bFirst || (!bPriceVariants && !bResourceList)) {
					oPurchasePos = oFirstPos;
				} else {
					oPurchasePos = new PurchaseOrderPos();
					oPurchasePos.gbNew( oClientInfo, PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct );
					PurchaseOrderPosMethods.gbSetProduct( oClientInfo, oPurchaseOrder, oPurchasePos, ProductID, true );
					if (PosNumber.bIsNullOrEmpty())
						oPurchasePos.oMember.set_Prop( "PosNumber", (object) oPurchaseOrder.gsGetNextPositionNumber( oClientInfo ) );
					else {
						PosNumber = PurchaseOrderTools.gsGetNextPositionNumber( oClientInfo, PosNumber );
						oPurchasePos.oMember.set_Prop( "PosNumber", (object) PosNumber );
					}

					oPurchaseOrder.Positions.bAdd( oPurchasePos, PosIndex );
					// The index advances after each insert, so the added positions keep the order
					// of the variants.
					if (PosIndex > -1)
						PosIndex++;

					oPurchasePos.gClearVariants();
				}

				// Units and factors are read from the current target position. For a new position,
				// these are the ones set by gbSetProduct.
				sUnitPos = oPurchasePos.oMember.get_sProp( "Unit", "" );
				sBaseUnitPos = oPurchasePos.oMember.get_sProp( "BaseUnit", "" );

				oPurchasePosVar = new PurchaseOrderPosVar();
				oPurchasePosVar.oMember.set_Prop( "VariantID", (object) oConfig.lVariantID );

				foreach (object sn in oConfig.IdentGroups)
					oPurchasePosVar.SerialNumbers.Add( sn );

				cQuantity = oConfig.cQuantity;
				sUnitVariant = oConfigInfo.oMember.get_sProp( "Unit", "" );
				if (sUnitVariant == sBaseUnitPos) {
					cBaseQuantity = cQuantity;
				} else if (sUnitVariant == sUnitPos) {
					cConversionVariant = (decimal) oPurchasePos.oMember.get_cProp( "UnitConversion", Decimal.Zero );
					if (cConversionVariant <= Decimal.Zero)
						cConversionVariant = Decimal.One;
					cBaseQuantity = cQuantity * cConversionVariant;
				} else {
					cConversionVariant = DataMethods.gcGetDBValue( oClientInfo, "UnitConversion", "tdProductUnits", "ProductID=" + ProductID + " AND Unit=" + DataTools.gsStr2Sql( sUnitVariant ), Decimal.Zero, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
					if (cConversionVariant <= Decimal.Zero)
						cConversionVariant = Decimal.One;
					cBaseQuantity = cQuantity * cConversionVariant;
				}

				cConversionPos = (decimal) oPurchasePos.oMember.get_cProp( "UnitConversion", Decimal.Zero );
				if (cConversionPos <= Decimal.Zero)
					cConversionPos = Decimal.One;
				cQuantity = cBaseQuantity / cConversionPos;
				cQuantity = DataTypeFunctions.gcRound( cQuantity, (int) oPurchasePos.oMember.get_lProp( "QuantityDecimals", 0 ), DataTypeFunctions.wfEnumRoundMode.wfRoundMathematical );
				cBaseQuantity = cQuantity * cConversionPos;

				oPurchasePosVar.oMember.set_Prop( "Quantity", (object) cQuantity );
				oPurchasePosVar.oMember.set_Prop( "BaseQuantity", (object) cBaseQuantity );

				cTotalQty += cQuantity;
				cTotalBaseQty += cBaseQuantity;

				oPurchasePos.Variants.Add( oPurchasePosVar );

				// In split mode each position carries exactly one variant. Its quantity, price and
				// weight are therefore set right away from that variant.
				if (bPriceVariants || bResourceList) {
					oPurchasePos.oMember.set_Prop( "Quantity", (object) cQuantity );
					oPurchasePos.oMember.set_Prop( "BaseQuantity", (object) cBaseQuantity );
					PurchaseOrderPosMethods.gbRefreshProductPrice( oClientInfo, oPurchaseOrder, oPurchasePos );
					PurchaseOrderPosMethods.gbRefreshPosVariantsWeight( oClientInfo, oPurchasePos );
				}

				DynamicObject oParams2 = new DynamicObject();
				oParams2.set_Prop( "PurchaseOrderPos", (object) oPurchasePos );
				oParams2.set_Prop( "PurchasePosVar", (object) oPurchasePosVar );
				oParams2.set_Prop( "PurchaseOrder", (object) oPurchaseOrder );
				// The after event runs once per variant, with the position that received it.
				SysEvents.gbRaiseAfterEventObject( oClientInfo, "PurchaseOrderPos", "SetPurchaseOrderPosVariant", "", (object) oParams2 );

				bFirst = false;
			}

			// Without splitting, oFirstPos holds all variants. Its quantity becomes the positive
			// sum, and its price is refreshed whether or not it was entered by hand.
			if (!bPriceVariants && !bResourceList) {
				oFirstPos.oMember.set_Prop( "Quantity", (object) cTotalQty );
				oFirstPos.oMember.set_Prop( "BaseQuantity", (object) cTotalBaseQty );
				PurchaseOrderPosMethods.gbRefreshProductPrice( oClientInfo, oPurchaseOrder, oFirstPos );
			}

			PurchaseOrderPosMethods.gbRefreshPosVariantsWeight( oClientInfo, oFirstPos );
			return true;
		}
	}

	/// <summary>
	/// A single variant entry of a position: a dynamic property bag plus its serial numbers. Both
	/// are created on first access.
	/// </summary>
	public class PurchaseOrderPosVar
	{
		private DynamicObject moDynamic;
		private Collection mcolSerial;

		public DynamicObject oMember {
			get {
				if (this.moDynamic == null)
					this.moDynamic = new DynamicObject();
				return this.moDynamic;
			}
		}

		public Collection SerialNumbers {
			get {
				if (this.mcolSerial == null)
					this.mcolSerial = new Collection();
				return this.mcolSerial;
			}
		}

		/// <summary>
		/// Writes each dynamic property as an element of the same name, followed by one element per
		/// serial number converted with glCInt. All of it is wrapped in a
		/// tdPurchaseOrderPosVariants element, with CRLF after each line.
		/// </summary>
		public string sXml()
		{
			FastString sXml = new FastString();
			sXml.bAppend( "<tdPurchaseOrderPosVariants>" + StringFunctions.vbCrLf() );
			foreach (DynamicObjectProperty oDynamic in this.oMember)
				sXml.bAppend( "<" + oDynamic.sName + ">" + PurchaseOrderTools.gsFormatVariantValue( oDynamic.vntValue ) + "</" + oDynamic.sName + ">" + StringFunctions.vbCrLf() );
			foreach (object oSerial in this.SerialNumbers)
				sXml.bAppend( "<tdPurchaseOrderPosSerialNumbers>" + DataTypeFunctions.glCInt( oSerial ).ToString() + "</tdPurchaseOrderPosSerialNumbers>" + StringFunctions.vbCrLf() );
			sXml.bAppend( "</tdPurchaseOrderPosVariants>" + StringFunctions.vbCrLf() );

			return sXml.sString;

		}
	}

	public class PurchaseOrderPosVarTools
	{
		/// <summary>Planungsvarianten?</summary>
		public static bool gbCheckPlanningVariants( ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos )
		{
			// Stops at the first variant that maps to a nonzero main variant. A position without
			// variants returns false.
			foreach (PurchaseOrderPosVar oPosVar in oPos.Variants) {
				if (glGetMainVariantID( oClientInfo, oPos.oMember.get_lProp( "ProductID", 0 ), oPosVar.oMember.get_lProp( "VariantID", 0 ) ) != 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>Planungsvarianten holen</summary>
		public static bool gbGetPlanningVariants( ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos, PurchaseOrderType oType, ref Collection oCol, decimal cMaxQuantity = 0 )
		{
			int lMainPosID;
			string sTable, sWhere;
			Recordset rsTmp;
			bool bFound = false, bNew;
			decimal cQty;
			int lVar;
			DynamicObject oDynVar = null;
			int lProductID;

			// oCol is always replaced by a new collection, so a passed-in collection is never
			// filled.
			oCol = new Collection();

			lMainPosID = (int) oPos.oMember.get_lProp( "MainPosID", 0 );
			lProductID = (int) oPos.oMember.get_lProp( "ProductID", 0 );
			foreach (PurchaseOrderPosVar oPosVar in oPos.Variants) {
				// Own variants count with their base quantity times the order type's
				// PlanningOperation. Only variants with a nonzero result and a nonzero main
				// variant are collected.
				cQty = oPosVar.oMember.get_cProp( "BaseQuantity", Decimal.Zero ) * (decimal) oType.lPlanningOperation;
				lVar = glGetMainVariantID( oClientInfo, lProductID, (int) oPosVar.oMember.get_lProp( "VariantID", 0 ) );
				if (cQty != 0 && lVar != 0) {
					bFound = true;

					bNew = false;
					// Entries are grouped by main variant. Here bNew turns true when an entry for
					// lVar already exists, and the quantity is then added to that entry.
					foreach (DynamicObject oDyn in oCol) {
						if (oDyn.get_lProp( "VariantID", 0 ) == lVar) {
							oDynVar = oDyn;
							bNew = true;
							break;
						}
					}
					if (!bNew) {
						oDynVar = new DynamicObject();
						oDynVar.set_Prop( "VariantID", (object) lVar );
						oDynVar.set_Prop( "Quantity", (object) cQty );
						oCol.Add( oDynVar );
					} else
						oDynVar.set_Prop( "Quantity", (object) (oDynVar.get_cProp( "Quantity", Decimal.Zero ) + cQty) );
					// For a deleted position, the entry just touched is reset to 0. Rows read
					// later from other positions can still add to it.
					if (oPos.oMember.get_lProp( "PosDeleted", 0 ) != 0)
						oDynVar.set_Prop( "Quantity", (object) 0 );
				}
			}

			sTable = "tdPurchaseOrderPos sp INNER JOIN tdPurchaseOrderMainPos mp ON sp.MainPosID=mp.MainPositionID " + " INNER JOIN tdPurchaseOrders so ON sp.OrderID=so.OrderID " + " INNER JOIN tdPurchaseOrderTypes ot ON so.OrderType=ot.OrderType" + " INNER JOIN tdPurchaseOrderPosVariants spv ON sp.OrderPosID=spv.OrderPosID";
			// Adds the variants of every other non-deleted position under the same MainPosID whose
			// order type has a nonzero PlanningOperation. Each one is scaled by its own
			// PlanningOperation.
			sWhere = "sp.MainPosID=" + lMainPosID.ToString() +
			                         " AND mp.MainPositionID=" + lMainPosID.ToString() + " AND ot.PlanningOperation<>0 " +
			                         " AND sp.PosDeleted=0 AND sp.OrderPosID<>" + oPos.oMember.get_lProp( "OrderPosID", 0 ).ToString();
			rsTmp = DataMethods.grsGetDBRecordset( oClientInfo, "spv.VariantID,spv.BaseQuantity,ot.PlanningOperation", sTable, sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
			while (!rsTmp.EOF) {
				cQty = rsTmp.get_Fields( "BaseQuantity" ).cValue * (decimal) rsTmp.get_Fields( "PlanningOperation" ).lValue;
				lVar = glGetMainVariantID( oClientInfo, lProductID, rsTmp.get_Fields( "VariantID" ).lValue );
				if (cQty != 0 && lVar != 0) {
					bFound = true;

					bNew = false;
					foreach (DynamicObject oDyn in oCol) {
						if (oDyn.get_lProp( "VariantID", 0 ) == lVar) {
							oDynVar = oDyn;
							bNew = true;
							break;
						}
					}
					if (!bNew) {
						oDynVar = new DynamicObject();
						oDynVar.set_Prop( "VariantID", (object) lVar );
						oDynVar.set_Prop( "Quantity", (object) cQty );
						oCol.Add( oDynVar );
					} else
						oDynVar.set_Prop( "Quantity", (object) (oDynVar.get_cProp( "Quantity", Decimal.Zero ) + cQty) );
				}
				rsTmp.MoveNext();
			}
			rsTmp.Close();

			// A negative cMaxQuantity caps the negative totals in collection order. For example,
			// with -10 and entries -4, -8, -3: the -4 stays and leaves -6, the -8 becomes -6 and
			// the limit drops to 0, and the -3 becomes 0.
			if (cMaxQuantity < Decimal.Zero) {
				foreach (DynamicObject oDyn in oCol) {
					cQty = oDyn.get_cProp( "Quantity", Decimal.Zero );
					if (cQty < Decimal.Zero) {
						if (cQty < cMaxQuantity) {
							oDyn.set_Prop( "Quantity", (object) cMaxQuantity );
							cMaxQuantity = new Decimal();
						} else
							cMaxQuantity -= cQty;
					}
				}
			}

			// True when at least one nonzero quantity with a main variant was found, even if
			// capping later set it to 0.
			return bFound;
		}

		/// <summary>offene Mengen je Variante am Gesamtvorgang setzen</summary>
		public static bool gbSetVariantOpenQuantityAll( ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderType oType )
		{
			// Only positions with PosType 1 that have variants are processed. It stops at the
			// first position that returns false.
			foreach (PurchaseOrderPos oPos in oOrder.Positions) {
				if ((int) oPos.oMember.get_lProp( "PosType", 0 ) == 1 && oPos.Variants.Count() > 0) {
					if (!gbSetVariantOpenQuantity( oClientInfo, oOrder, oPos, oType ))
						return false;
				}
			}
			return true;
		}

		/// <summary>offene Mengen je Variante am Vorgang setzen</summary>
		public static bool gbSetVariantOpenQuantity( ClientInfo oClientInfo, PurchaseOrder oOrder, PurchaseOrderPos oPos, PurchaseOrderType oType )
		{
			int lMainPosID;
			string sTable, sWhere;
			Recordset rsTmp;
			decimal cQty = default(Decimal);
			int lVar, lProductID;
			DynamicObject oDynVar = null;
			int lPrecision;
			decimal cConversion;
			Collection oTotalCol;

			// When the variant base quantities already add up to the position's BaseQuantity,
			// nothing changes. A single variant simply takes over the position's quantities.
			foreach (PurchaseOrderPosVar oPosVar in oPos.Variants)
				cQty += oPosVar.oMember.get_cProp( "BaseQuantity", Decimal.Zero );

			if (cQty == (decimal) oPos.oMember.get_cProp( "BaseQuantity", Decimal.Zero )) {
				return true;
			} else if( oPos.Variants.Count() == 1) {
				PurchaseOrderPosVar oPosVar = (PurchaseOrderPosVar) oPos.Variants[0];
				oPosVar.oMember.set_Prop( "Quantity", (object) oPos.oMember.get_cProp( "Quantity", Decimal.Zero ) );
				oPosVar.oMember.set_Prop( "BaseQuantity", (object) oPos.oMember.get_cProp( "BaseQuantity", Decimal.Zero ) );
				return true;
			}

			// Seeds one entry per main variant of the position's own variants, without a quantity.
			// VariantID2 keeps the first original VariantID seen for that main variant. Variants
			// without a main variant are grouped under 0.
			oTotalCol = new Collection();
			lMainPosID = (int) oPos.oMember.get_lProp( "MainPosID", 0 );
			lProductID = (int) oPos.oMember.get_lProp( "ProductID", 0 );
			foreach (PurchaseOrderPosVar oPosVar in oPos.Variants) {
				lVar = glGetMainVariantID( oClientInfo, lProductID, (int) oPosVar.oMember.get_lProp( "VariantID", 0 ) );
				bool bNew = false;
				foreach (DynamicObject oDyn in oTotalCol) {
					if (oDyn.get_lProp( "VariantID", 0 ) == lVar) {
						bNew = true;
						break;
					}
				}

				if (!bNew) {
					oDynVar = new DynamicObject();
					oDynVar.set_Prop( "VariantID", (object) lVar );
					oDynVar.set_Prop( "VariantID2", (object) oPosVar.oMember.get_lProp( "VariantID", 0 ) );
					oTotalCol.Add( oDynVar );
				}
			}

			sTable = "tdPurchaseOrderPos sp INNER JOIN tdPurchaseOrderMainPos mp ON sp.MainPosID=mp.MainPositionID " + " INNER JOIN tdPurchaseOrders so ON sp.OrderID=so.OrderID " + " INNER JOIN tdPurchaseOrderTypes ot ON so.OrderType=ot.OrderType" + " INNER JOIN tdPurchaseOrderPosVariants spv ON sp.OrderPosID=spv.OrderPosID";
			// Reads the variants of the other non-deleted positions under the same MainPosID whose
			// order type has a nonzero StateOutput.
			sWhere = "sp.MainPosID=" + lMainPosID.ToString() +
			                         " AND mp.MainPositionID=" + lMainPosID.ToString() + " AND ot.StateOutput<>0 " +
			                         " AND sp.PosDeleted=0 AND sp.OrderPosID<>" + oPos.oMember.get_lProp( "OrderPosID", 0 ).ToString();
			rsTmp = DataMethods.grsGetDBRecordset( oClientInfo, "spv.VariantID,spv.BaseQuantity,ot.StateOutput", sTable, sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
			while (!rsTmp.EOF) {

				// A row adds its base quantity when the row's StateOutput equals this type's
				// StateInput. It subtracts it when any StateOutput bit overlaps. For example,
				// StateInput 4 and StateOutput 1 give +BaseQuantity for a row with 4 and
				// -BaseQuantity for a row with 1.
				cQty = (oType.lStateInput == rsTmp.get_Fields( "StateOutput" ).lValue) ? rsTmp.get_Fields( "BaseQuantity" ).cValue : Decimal.Zero;
				if ((oType.lStateOutput & rsTmp.get_Fields( "StateOutput" ).lValue) != 0)
					cQty -= rsTmp.get_Fields( "BaseQuantity" ).cValue;

				lVar = glGetMainVariantID( oClientInfo, lProductID, rsTmp.get_Fields( "VariantID" ).lValue );
				if (cQty != 0) {
					bool bNew = false;
					foreach (DynamicObject oDyn in oTotalCol) {
						if (oDyn.get_lProp( "VariantID", 0 ) == lVar) {
							oDynVar = oDyn;
							bNew = true;
							break;
						}
					}
					if (!bNew) {
						oDynVar = new DynamicObject();
						oDynVar.set_Prop( "VariantID", (object) lVar );
						oDynVar.set_Prop( "VariantID2", (object) rsTmp.get_Fields( "VariantID" ).lValue );
						oDynVar.set_Prop( "Quantity", (object) cQty );
						oTotalCol.Add( oDynVar );
					} else
						oDynVar.set_Prop( "Quantity", (object) (oDynVar.get_cProp( "Quantity", Decimal.Zero ) + cQty) );
				}
				rsTmp.MoveNext();
			}
			rsTmp.Close();


			// The variants are rebuilt only from entries with a nonzero total. A seeded variant
			// that no other position touched therefore disappears.
			oPos.gClearVariants();
			foreach (DynamicObject oDyn in oTotalCol) {
				if (oDyn.get_cProp( "Quantity", Decimal.Zero ) != Decimal.Zero) {
					PurchaseOrderPosVar oPosVar = new PurchaseOrderPosVar();
					oPosVar.oMember.set_Prop( "VariantID", (object) oDyn.get_lProp( "VariantID2", 0 ) );
					oPosVar.oMember.set_Prop( "BaseQuantity", (object) oDyn.get_cProp( "Quantity", Decimal.Zero ) );
					oPos.Variants.Add( oPosVar );
				}
			}

			// Converts each base quantity to the position unit, rounds it to QuantityDecimals, and
			// recomputes the base quantity from the rounded value. A factor of zero or less counts
			// as 1.
			cConversion = (decimal) oPos.oMember.get_cProp( "UnitConversion", Decimal.Zero );
			if (cConversion <= Decimal.Zero)
				cConversion = Decimal.One;
			lPrecision = (int) oPos.oMember.get_lProp( "QuantityDecimals", 0 );
			foreach (PurchaseOrderPosVar oPosVar in oPos.Variants) {
				cQty = (decimal) oPosVar.oMember.get_cProp( "BaseQuantity", Decimal.Zero ) / cConversion;
				cQty = DataTypeFunctions.gcRound( cQty, lPrecision, DataTypeFunctions.wfEnumRoundMode.wfRoundMathematical );
				oPosVar.oMember.set_Prop( "Quantity", (object) cQty );
				oPosVar.oMember.set_Prop( "BaseQuantity", (object) (cQty * cConversion) );
			}

			return true;
		}

		/// <summary>MainVariantID holen</summary>
		public static int glGetMainVariantID( ClientInfo oClientInfo, int lProductID, int lVariantID )
		{
			// VariantID 0 and -1 return 0 without a lookup. Any other ID is looked up in
			// tdProductVariants for this product, with 0 as the default value.
			if (lVariantID == 0)
				return 0;
			else if (lVariantID == -1)
				return 0;
			else
				return DataMethods.glGetDBValue( oClientInfo, "MainVariantID", "tdProductVariants", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient );
		}
	}

    /// <summary>
    /// One tax line of a purchase order: the key, rate, base and value.
    /// </summary>
    public class PurchaseOrderTax
	{
		public int lTaxKey;
		public Decimal cTaxRate;
		public Decimal cTaxBase;
		public Decimal cTaxValue;

		/// <summary>
		/// The decimals are written with decimal.ToString(), so the separator follows the current
		/// culture.
		/// </summary>
		public string sXml()
		{
			FastString sXml = new FastString();
			sXml.bAppend( "<tdPurchaseOrderTaxes>" + StringFunctions.vbCrLf() );
			sXml.bAppend( "<TaxKey>" + this.lTaxKey.ToString() + "</TaxKey>" + StringFunctions.vbCrLf() );
			sXml.bAppend( "<TaxRate>" + this.cTaxRate.ToString() + "</TaxRate>" + StringFunctions.vbCrLf() );
			sXml.bAppend( "<TaxBase>" + this.cTaxBase.ToString() + "</TaxBase>" + StringFunctions.vbCrLf() );
			sXml.bAppend( "<TaxValue>" + this.cTaxValue.ToString() + "</TaxValue>" + StringFunctions.vbCrLf() );
			sXml.bAppend( "</tdPurchaseOrderTaxes>" + StringFunctions.vbCrLf() );
			return sXml.sString;
		}
	}
}
