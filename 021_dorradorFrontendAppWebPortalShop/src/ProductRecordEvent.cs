/*
 * Fills computed display fields such as prices, discounts, tax values, cart sums and shipment or
 * payment costs into a record just before the web portal renders it. OnBefore reacts only to the
 * "DataSourceRecord" event from "WebPortal" and takes the PortalInfo and Recordset out of the
 * DynamicObject parameter. It then sends the lowercased data source name to one private fill
 * method. Those methods write into the same record set in place, so whatever they set is what the
 * portal shows. Data sources outside a fixed list are handled only when their name starts with
 * "webshop" or when tdWPDataSources flags them to use the product fields.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
  public class ProductRecordEvent : ISysEvents2
  {


    #region ISysEvents Member

    /// <summary>
    /// Quietly returns on any other event, a null or missing PortalInfo or Recordset, or an unknown
    /// data source. bCancel and sMsg are never changed, so this handler never cancels the event or
    /// reports a message.
    /// </summary>
    public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
    {
      if (sPublisher != "WebPortal" || sEventName != "DataSourceRecord")
        return;

      DynamicObject oDynObject = (DynamicObject)oParam;

      if ((oDynObject == null))
        return;

      Recordset rs;

      PortalInfo oPortalInfo = (PortalInfo)oDynObject.get_oProp("PortalInfo", (object)null);

      if ((oPortalInfo == null))
        return;

      rs = (Recordset)oDynObject.get_oProp("RecordSet", (object)null);

      if ((rs == null))
        return;

      // The comparisons below are written in lowercase, so the name is run through LCase once here
      // and reused.
      string sDataSource = StringFunctions.LCase(sParams);

      // These six names are handled as they stand and skip the "webshop" prefix check in the else
      // branch.
      if (sDataSource == "salesorderpos" || sDataSource == "shipmentconditions" || sDataSource == "paymentconditions" || sDataSource == "paymentbankdata" || sDataSource == "paymentcreditcarddata" || sDataSource == "openitemsdebtsum")
      {
      }
      else
      {
        // A name without the "webshop" prefix is looked up in tdWPDataSources by DataSourceName.
        // If UseWebshopProductFields is set, the name is replaced by "webshopproducts" so the
        // record gets product fields. Otherwise nothing is filled.
        if (StringFunctions.Left(sDataSource, 7) != "webshop")
        {
          if (DataMethods.gbGetDBValue(oClientInfo, "UseWebshopProductFields", "tdWPDataSources", "DataSourceName=" + DataTools.gsStr2Sql(sDataSource), false, (PublicEnums.wfEnumDataSources)PublicEnums.wfEnumDataSources.wfDataSourceClient))
            sDataSource = "webshopproducts";
          else
            return;
        }
      }


      // With no current row there is nothing to fill. The exception is bank and credit card data,
      // which get a new empty row so that payment cost and currency can still be written.
      if (rs.EOF)
      {
        if (sDataSource == "paymentbankdata" || sDataSource == "paymentcreditcarddata")
          rs.AddNew();
        else
          return;
      }

      // This is a prefix match, so "webshopproducts" followed by any suffix also fills product
      // fields. "webshopcart" is tested as an exact name before the 14-character "webshopcartsum"
      // prefix. That keeps cart rows and cart sum rows apart.
      if (StringFunctions.Left(sDataSource, 15) == "webshopproducts")
      {
        mFillProductFields(oPortalInfo, rs);
      }
      else if (sDataSource == "webshopcart")
        mFillCartFields(oPortalInfo, rs);
      else if (StringFunctions.Left(sDataSource, 14) == "webshopcartsum")
        mFillCartSumFields(oPortalInfo, rs);
      else if (sDataSource == "shipmentconditions")
        mFillShipmentConditions(oPortalInfo, rs);
      else if (sDataSource == "paymentconditions" || sDataSource == "paymentbankdata" || sDataSource == "paymentcreditcarddata")
        mFillPaymentConditions(oPortalInfo, rs);
      else if (sDataSource == "openitemsdebtsum")
        mFillOpenItemsDebtSum(oPortalInfo, rs);
      else if (sDataSource == "salesorderpos")
      {
        mFillSalesOrderPosFields(oPortalInfo, rs);
      }
    }

    /// <summary>
    /// Does nothing; only OnBefore reacts to events.
    /// </summary>
    public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
    {
    }

    /// <summary>
    /// Does nothing; no work is done after the event.
    /// </summary>
    public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
    {
    }


    #endregion

    /// <summary>
    /// Looks up Discount and DiscountS for the row's OrderPosID in tdSalesOrderPos. If no position
    /// row is found, both results stay 0 and are written as formatted zeros.
    /// </summary>
    private void mFillSalesOrderPosFields(PortalInfo oPortalInfo, Recordset rs)
    {
      int lOrderPosID = rs["OrderPosID"].lValue;

      decimal cPrice = rs["Price"].cValue;
      decimal cPriceS = rs["PriceS"].cValue;
      decimal cPriceWithDiscount = 0;
      decimal cPriceSWithDiscountS = 0;

      FastRecordset rsOrderPos = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "Discount, DiscountS", "tdSalesOrderPos", "OrderPosID=" + lOrderPosID.ToString(), "", "", (PublicEnums.wfEnumDataSources)PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (!rsOrderPos.EOF)
      {
        decimal cDiscount = rsOrderPos[0].cValue;
        decimal cDiscountS = rsOrderPos[1].cValue;

        // Discount is a percentage off Price. For example, a Price of 50 with a Discount of 10
        // gives 50 * 90 / 100 = 45, written as "45.00". DiscountS is added to PriceS as an amount.
        cPriceWithDiscount = cPrice * (100 - cDiscount) / 100;
        cPriceSWithDiscountS = cPriceS + cDiscountS;
      }

      cPriceWithDiscount = DataTypeFunctions.gcRound(cPriceWithDiscount, 2);
      cPriceSWithDiscountS = DataTypeFunctions.gcRound(cPriceSWithDiscountS, 2);
      rs["PriceWithDiscount"].Value = Extensions.gsFormatNumber(cPriceWithDiscount, 2);
      rs["PriceSWithDiscountS"].Value = Extensions.gsFormatNumber(cPriceSWithDiscountS, 2);
    }

    /// <summary>
    /// Returns at once when the request has no ProductID parameter. Every output field below is
    /// written only if the record set has a column of that name, so data sources can pick which
    /// values they receive.
    /// </summary>
    private void mFillProductFields(PortalInfo oPortalInfo, Recordset rs)
    {
      int lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");

      if (lProductID == 0)
        return;

      decimal cPrice, cPriceS, cDiscount;
      int iPriceDecimals = 2;

      // Variant 0 gives the product's own price and discount, without a variant.
      cPrice = ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, 0);
      cPrice = DataTypeFunctions.gcRound(cPrice, iPriceDecimals);
      if (rs.Fields.get_bItemExists("SysProductPrice"))
        rs["SysProductPrice"].Value = DataTypeFunctions.gsFormatNumber(cPrice, iPriceDecimals);
      cDiscount = ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, 0);
      if (rs.Fields.get_bItemExists("SysProductDiscount"))
        rs["SysProductDiscount"].Value = cDiscount;

      // Applies the discount to the already rounded price. For example, 19.99 with 15 percent
      // gives 16.9915, which rounds to 16.99.
      cPriceS = cPrice * (100 - cDiscount) / 100;
      cPriceS = DataTypeFunctions.gcRound(cPriceS, iPriceDecimals);
      if (rs.Fields.get_bItemExists("SysProductPrice2"))
        rs["SysProductPrice2"].Value = DataTypeFunctions.gsFormatNumber(cPriceS, iPriceDecimals);

      // Keeps the discounted unit price, because cPriceS is overwritten below by base-unit and
      // quantity prices. The net and gross fields near the end are based on this saved value.
      decimal cPriceS2 = cPriceS;

      // Base-unit prices are written only when both columns exist. If PriceBaseUnit is empty, the
      // plain rounded price and discounted price are stored unconverted as decimals.
      if (rs.Fields.get_bItemExists("SysPriceBaseUnitPrice") && rs.Fields.get_bItemExists("SysPriceBaseUnitPrice2"))
      {
        decimal cConversionFactor;
        bool bMultiplicative = false;
        string sPriceBaseUnit = rs["PriceBaseUnit"].sValue;

        if (sPriceBaseUnit.bIsNotNullOrEmpty())
        {
          // A PriceBaseUnitConversion of 0 is treated as 1, so the price is never zeroed at this
          // step.
          cConversionFactor = rs["PriceBaseUnitConversion"].cValue;      
          if (cConversionFactor == 0)
            cConversionFactor = 1;

          cPrice = cPrice * cConversionFactor;
          cPriceS = cPriceS * cConversionFactor;

          // gbGetUnitConversion replaces cConversionFactor and bMultiplicative through ref. The
          // result is then applied a second time, by multiplying or dividing. A returned factor of
          // 0 with the divisive mode skips the division. For example, a price of 10 with a
          // conversion of 2 gives 20. If the call then returns 4 and not multiplicative, the
          // result is 5.
          ProductUnit.gbGetUnitConversion(oPortalInfo.oClientInfo, lProductID, ref cConversionFactor, ref bMultiplicative, rs["BaseUnit"].sValue, rs["SalesUnit"].sValue, rs["BaseUnit"].sValue);

          if (bMultiplicative)
          {
            cPrice = cPrice * cConversionFactor;
            cPriceS = cPriceS * cConversionFactor;
          }
          else if (cConversionFactor != 0)
          {
            cPrice = cPrice / cConversionFactor;
            cPriceS = cPriceS / cConversionFactor;            
          }
        }

        rs["SysPriceBaseUnitPrice"].Value = cPrice;
        rs["SysPriceBaseUnitPrice2"].Value = cPriceS;
      }


      // SysPriceQuant supplies the quantity that price and discount are looked up for. The variant
      // block runs only if at least one variant column is present, and it reads VariantID from the
      // request.
      if (rs.Fields.get_bItemExists("SysPriceQuant"))
      {
        if (rs.Fields.get_bItemExists("SysProductDiscountQuantVariant") || rs.Fields.get_bItemExists("SysProductPrice2QuantVariant") || rs.Fields.get_bItemExists("SysProductPriceQuantVariant"))
        {
          int lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");
          cPrice = ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, lVariantID, rs["SysPriceQuant"].cValue);
          cPrice = DataTypeFunctions.gcRound(cPrice, iPriceDecimals);
          if (rs.Fields.get_bItemExists("SysProductPriceQuantVariant"))
            rs["SysProductPriceQuantVariant"].Value = DataTypeFunctions.gsFormatNumber(cPrice, iPriceDecimals);
          cDiscount = ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, lVariantID, rs["SysPriceQuant"].cValue);
          if (rs.Fields.get_bItemExists("SysProductDiscountQuantVariant"))
            rs["SysProductDiscountQuantVariant"].Value = cDiscount;

          cPriceS = cPrice * (100 - cDiscount) / 100;
          cPriceS = DataTypeFunctions.gcRound(cPriceS, iPriceDecimals);
          if (rs.Fields.get_bItemExists("SysProductPrice2QuantVariant"))
            rs["SysProductPrice2QuantVariant"].Value = DataTypeFunctions.gsFormatNumber(cPriceS, iPriceDecimals);
        }

        // The quantity price without a variant is always computed when SysPriceQuant exists, even
        // if no output column is there for it.
        cPrice = ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, 0, rs["SysPriceQuant"].cValue);
        cPrice = DataTypeFunctions.gcRound(cPrice, iPriceDecimals);
        if (rs.Fields.get_bItemExists("SysProductPriceQuant"))
          rs["SysProductPriceQuant"].Value = DataTypeFunctions.gsFormatNumber(cPrice, iPriceDecimals);
        cDiscount = ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, 0, rs["SysPriceQuant"].cValue);
        if (rs.Fields.get_bItemExists("SysProductDiscountQuant"))
          rs["SysProductDiscountQuant"].Value = cDiscount;

        cPriceS = cPrice * (100 - cDiscount) / 100;
        cPriceS = DataTypeFunctions.gcRound(cPriceS, iPriceDecimals);
        if (rs.Fields.get_bItemExists("SysProductPrice2Quant"))
          rs["SysProductPrice2Quant"].Value = DataTypeFunctions.gsFormatNumber(cPriceS, iPriceDecimals);
      }

      cPrice = 0;
      cDiscount = 0;
      cPriceS = 0;

      if (rs.Fields.get_bItemExists("SysProductPriceMax") || rs.Fields.get_bItemExists("SysProductDiscountMax") || rs.Fields.get_bItemExists("SysProductPriceMax2"))
      {
        // Price and discount are requested for the fixed quantity 9999999. The same pair of values
        // feeds all three "Max" columns.
        cPrice = ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, 0, 9999999);
        cPrice = DataTypeFunctions.gcRound(cPrice, iPriceDecimals);
        cDiscount = ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, 0, 9999999);

        cPriceS = cPrice * (100 - cDiscount) / 100;
        cPriceS = DataTypeFunctions.gcRound(cPriceS, iPriceDecimals);
      }

      if (rs.Fields.get_bItemExists("SysProductPriceMax"))
        rs["SysProductPriceMax"].Value = DataTypeFunctions.gsFormatNumber(cPrice, iPriceDecimals);
      if (rs.Fields.get_bItemExists("SysProductDiscountMax"))
        rs["SysProductDiscountMax"].Value = cDiscount;
      if (rs.Fields.get_bItemExists("SysProductPriceMax2"))
        rs["SysProductPriceMax2"].Value = DataTypeFunctions.gsFormatNumber(cPriceS, iPriceDecimals);

      // The tax key comes from the product, so the rate and tax text describe the product's own
      // tax class.
      int lTaxKey = ProductFunctions.glGetTaxKey(oPortalInfo, lProductID);
      decimal cTaxRate = dorrador.Sys.Main.Tax.gcGetTaxRate2(oPortalInfo.oClientInfo, lTaxKey);

      if (rs.Fields.get_bItemExists("SysTaxRate"))
        rs["SysTaxRate"].Value = cTaxRate;

      if (rs.Fields.get_bItemExists("SysTaxText"))
        rs["SysTaxText"].Value = ShoppingCartFunctions.gsGetTaxText(oPortalInfo, cTaxRate);


      if (rs.Fields.get_bItemExists("BaseUnitDesc"))
        rs["BaseUnitDesc"].Value = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, rs["BaseUnitDesc"].sValue, oPortalInfo.sLanguage);
      if (rs.Fields.get_bItemExists("SalesUnitDesc"))
        rs["SalesUnitDesc"].Value = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, rs["SalesUnitDesc"].sValue, oPortalInfo.sLanguage);

      // Net and gross are derived from cPriceS2 according to whether the shop shows net prices. If
      // the tax value rounds to 19.00 on 100.00 with net prices, the result is net 100.00 and
      // gross 119.00. With gross prices, the same tax is subtracted to give net.
      if (rs.Fields.get_bItemExists("SysProductPrice2Net") || rs.Fields.get_bItemExists("SysProductPrice2Gross"))
      {
        bool bNetPrices = ShoppingCartFunctions.gbNetPrices(oPortalInfo);
        decimal cTaxValue = dorrador.Sys.Main.Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, lTaxKey, cPriceS2, bNetPrices);
        cTaxValue = DataTypeFunctions.gcRound(cTaxValue, iPriceDecimals);

        if (bNetPrices)
        {
          if (rs.Fields.get_bItemExists("SysProductPrice2Net"))
            rs["SysProductPrice2Net"].Value = cPriceS2;
          if (rs.Fields.get_bItemExists("SysProductPrice2Gross"))
            rs["SysProductPrice2Gross"].Value = cPriceS2 + cTaxValue;
        }
        else
        {
          if (rs.Fields.get_bItemExists("SysProductPrice2Net"))
            rs["SysProductPrice2Net"].Value = cPriceS2 - cTaxValue;
          if (rs.Fields.get_bItemExists("SysProductPrice2Gross"))
            rs["SysProductPrice2Gross"].Value = cPriceS2;
        }
      }

      // A nonzero cached general property turns on the weight calculation, and its value is passed
      // on to gcCalcCombinationsWeight.
      int lCalcCombinationsWeight = DataTypeFunctions.glCInt(GeneralProperties.gsGetGeneralPropertyCache(oPortalInfo.oClientInfo, "WebportalShop_CalcCombinationsWeight", 0));

      if (lCalcCombinationsWeight != 0)
      {
        int iProductType = 0;
        if (rs.Fields.get_bItemExists("ProductType"))
          iProductType = rs["ProductType"].lValue;

        // Only records with ProductType 7 get the computed weight, and the weight unit is then set
        // to "kg".
        if (iProductType == 7)
        {
          decimal cCombinationsWeight = ProductFunctions.gcCalcCombinationsWeight(oPortalInfo.oClientInfo, lProductID, lCalcCombinationsWeight);

          if (rs.Fields.get_bItemExists("ProductWeight"))
            rs["ProductWeight"].Value = cCombinationsWeight;
          if (rs.Fields.get_bItemExists("WeightUnit"))
            rs["WeightUnit"].Value = "kg";
        }
      }
    }

    /// <summary>
    /// The decimal places come from CartDecimals of the current shop in tdWPShops. The same count
    /// is used for the unit price, the discounted price and the line totals.
    /// </summary>
    private void mFillCartFields(PortalInfo oPortalInfo, Recordset rs)
    {
      decimal cPrice, cDiscount;

      // get decimals for shop
      int iPriceDecimals = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CartDecimals", "tdWPShops", "ShopID=" + ShopFunctions.glGetCurrentShopID(oPortalInfo).ToString(), 2, (PublicEnums.wfEnumDataSources)PublicEnums.wfEnumDataSources.wfDataSourceClient);
      cPrice = rs["Price"].cValue;
      cDiscount = rs["Discount"].cValue;

      // Price is overwritten with formatted text, but the decimal read above is kept in cPrice, so
      // the math below uses the unformatted value.
      rs["Price"].Value = DataTypeFunctions.gsFormatNumber(cPrice, iPriceDecimals);

      if (rs.Fields.get_bItemExists("SysPriceSNoDiscount"))
      {
        // The line total before discount is first formatted, then read back and replaced by the
        // cash-rounded value in the cart's currency unit.
        rs["SysPriceSNoDiscount"].Value = DataTypeFunctions.gsFormatNumber(rs["Quantity"].cValue * cPrice, iPriceDecimals);
        rs["SysPriceSNoDiscount"].Value = dorrador.Sys.Main.Currencies.gcCurrRoundCash(oPortalInfo.oClientInfo, rs["SysPriceSNoDiscount"].cValue, ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo));
      }

      // Applies the row's discount percentage. A Price of 12.50 with a Discount of 20 gives 10,
      // and a Quantity of 3 then makes SysPriceS 30 before cash rounding.
      cPrice = cPrice * (100 - cDiscount) / 100;

      rs["SysPrice2"].Value = DataTypeFunctions.gsFormatNumber(cPrice, iPriceDecimals);


      rs["SysPriceS"].Value = DataTypeFunctions.gsFormatNumber(rs["Quantity"].cValue * cPrice, iPriceDecimals);
      rs["SysPriceS"].Value = dorrador.Sys.Main.Currencies.gcCurrRoundCash(oPortalInfo.oClientInfo, rs["SysPriceS"].cValue, ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo));

      if (rs.Fields.get_bItemExists("VariantDesc"))
        rs["VariantDesc"].Value = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, rs["VariantDesc"].sValue, oPortalInfo.sLanguage);
      if (rs.Fields.get_bItemExists("UnitDesc"))
        rs["UnitDesc"].Value = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, rs["UnitDesc"].sValue, oPortalInfo.sLanguage);
    }

    /// <summary>
    /// Formats the tax, net and gross sums with 2 decimals. CartSum is set to the net or gross sum
    /// depending on the shop's net-price setting. The columns with the "2" suffix are handled the
    /// same way.
    /// </summary>
    private void mFillCartSumFields(PortalInfo oPortalInfo, Recordset rs)
    {
      rs["CurrUnit"].Value = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);
      rs["TaxText"].Value = ShoppingCartFunctions.gsGetTaxText(oPortalInfo);

      decimal cSum;
      int iPriceDecimals = 2;

      rs["TaxSum"].Value = DataTypeFunctions.gsFormatNumber(rs["TaxSum"].cValue, iPriceDecimals);
      rs["CartSumNet"].Value = DataTypeFunctions.gsFormatNumber(rs["CartSumNet"].cValue, iPriceDecimals);
      rs["CartSumGross"].Value = DataTypeFunctions.gsFormatNumber(rs["CartSumGross"].cValue, iPriceDecimals);

      if (ShoppingCartFunctions.gbNetPrices(oPortalInfo))
        cSum = rs["CartSumNet"].cValue;
      else
        cSum = rs["CartSumGross"].cValue;

      rs["CartSum"].Value = DataTypeFunctions.gsFormatNumber(cSum, iPriceDecimals);

      iPriceDecimals = 2;

      rs["TaxSum2"].Value = DataTypeFunctions.gsFormatNumber(rs["TaxSum2"].cValue, iPriceDecimals);
      rs["CartSumNet2"].Value = DataTypeFunctions.gsFormatNumber(rs["CartSumNet2"].cValue, iPriceDecimals);
      rs["CartSumGross2"].Value = DataTypeFunctions.gsFormatNumber(rs["CartSumGross2"].cValue, iPriceDecimals);

      if (ShoppingCartFunctions.gbNetPrices(oPortalInfo))
        cSum = rs["CartSumNet2"].cValue;
      else
        cSum = rs["CartSumGross2"].cValue;

      rs["CartSum2"].Value = DataTypeFunctions.gsFormatNumber(cSum, iPriceDecimals);
    }

    /// <summary>
    /// Compares the requested ShipmentCondName with the condition stored on the current cart,
    /// ignoring case. The description goes to ShipmentCondDescA when they match and to
    /// ShipmentCondDescNA when they do not.
    /// </summary>
    private void mFillShipmentConditions(PortalInfo oPortalInfo, Recordset rs)
    {
      bool bSelected = false;
      string sShipmentCond = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "ShipmentCondName");
      string sCurrentCond;
      int lRetailCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);

      sCurrentCond = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "ShipmentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + lRetailCartID.ToString(), "", (PublicEnums.wfEnumDataSources)PublicEnums.wfEnumDataSources.wfDataSourceClient);

      if (StringFunctions.LCase(sShipmentCond) == StringFunctions.LCase(sCurrentCond))
        bSelected = true;

      if (bSelected)
        rs["ShipmentCondDescA"].Value = rs["ShipmentCondDesc"].sValue;
      else
        rs["ShipmentCondDescNA"].Value = rs["ShipmentCondDesc"].sValue;


      decimal cPrice = 0;

      ShoppingCart oCart = new ShoppingCart();

      // The requested condition takes precedence over the one stored on the cart. If the cart does
      // not load or both names are empty, SysPrice stays 0.
      if (oCart.bLoad(oPortalInfo, lRetailCartID))
      {
        decimal cTaxRate = 0;

        if (!String.IsNullOrEmpty(sShipmentCond))
          ShopFunctions.gbGetShipmentCost(oPortalInfo, oCart, sShipmentCond, ref cPrice, ref cTaxRate);
        else if (!String.IsNullOrEmpty(sCurrentCond))
          ShopFunctions.gbGetShipmentCost(oPortalInfo, oCart, sCurrentCond, ref cPrice, ref cTaxRate);
      }

      rs["SysPrice"].Value = cPrice;
      rs["CurrUnit"].Value = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);
    }

    /// <summary>
    /// Serves payment conditions as well as bank and credit card data. Bank and credit card rows
    /// may be fresh rows added in OnBefore. The cost is left at 0 when the current cart fails to
    /// load.
    /// </summary>
    private void mFillPaymentConditions(PortalInfo oPortalInfo, Recordset rs)
    {
      int lPaymentCondID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ConditionID");
      int lRetailCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);

      decimal cPrice = 0;

      ShoppingCart oCart = new ShoppingCart();
      if (oCart.bLoad(oPortalInfo, lRetailCartID))
      {
        decimal cTaxRate = 0;

        ShopFunctions.gbGetPaymentCost(oPortalInfo, oCart, lPaymentCondID, ref cPrice, ref cTaxRate);
      }

      rs["SysPrice"].Value = cPrice;
      rs["CurrUnit"].Value = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);
    }

    /// <summary>
    /// Only the internal currency unit is filled for open-item debt sums.
    /// </summary>
    private void mFillOpenItemsDebtSum(PortalInfo oPortalInfo, Recordset rs)
    {
      rs["InternalCurrUnit"].Value = dorrador.Sys.Main.Currencies.gsCurrUnitInternal(oPortalInfo.oClientInfo);
    }
  }
}
