/*
 * Manages web portal shopping carts: creating them, finding the one that is current for a session,
 * changing their addresses, validating payment data, moving or removing positions, and marking
 * positions that an order lock blocks. The ID of the current cart for each cart type is kept in a
 * web portal param named "Shop_CurrentShoppingCart_" plus the type. glGetCurrentShoppingCart reads
 * that param and falls back to a database lookup when it is empty. Most other methods start from
 * that ID, load a ShoppingCart, change its oMember properties, then recalc and save it. Tax text,
 * price type and currency are resolved from customer data and general properties, and the price
 * type is cached in the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Base.ProductUnits;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Shop
{
  /// <summary>
  /// Holds only static helpers and no instance state, so all shared state lives in web portal
  /// params, the session cache and the database.
  /// </summary>
  public class ShoppingCartFunctions
  {
    /// <summary>
    /// Uses cart type 1, the same default that glGetCurrentShoppingCart falls back to when no type
    /// param is set.
    /// </summary>
    public static int glCreateShoppingCart(PortalInfo oPortalInfo)
    {
      return glCreateShoppingCart(oPortalInfo, 1);
    }

    /// <summary>
    /// Returns the result of lSave, or 0 when bNew fails. The new cart is not stored as the current
    /// cart here. A later glGetCurrentShoppingCart finds it only through its database lookup, which
    /// matches cart type, address, contact and shop and needs a logged-in user.
    /// </summary>
    public static int glCreateShoppingCart(PortalInfo oPortalInfo, int lTypeID)
    {
      ShoppingCart oCart = new ShoppingCart();

      // If bNew fails, nothing is written and the caller gets 0.
      if (oCart.bNew(oPortalInfo) == false)
        return 0;

      //Shop setzen
      int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);

      // These properties are the same columns glGetCurrentShoppingCart filters on, so a cart
      // created here can be found again for this login, shop and type.
      DynamicObject oMember = oCart.oMember;
      oMember.set_Prop("CartType", lTypeID);
      oMember.set_Prop("AddressID", oPortalInfo.oLogInInfo.lAddressID);
      oMember.set_Prop("ContactID", oPortalInfo.oLogInInfo.lContactID);
      oMember.set_Prop("ShopID", lShopID);
      oMember.set_Prop("PortalID", oPortalInfo.lPortalID);

      // RepresentativeCustomerID is set only when the shop row has
      // SeperateRepresentativeCustomerCarts. It must match the ShopOrderCustomer param for the
      // representative lookup in glGetCurrentShoppingCart to find the cart.
      if (lShopID > 0)
      {
        //Wenn im Shop ein eigens Shop-Besteller angegeben wurde, dieser auch als Repräsentant-Kunde im Warenkorb speichern
        bool bSeperateRepresentativeCustomerCarts = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "SeperateRepresentativeCustomerCarts", "tdWPShops", "ShopID=" + lShopID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
        if (bSeperateRepresentativeCustomerCarts == true)
          oMember.set_Prop("RepresentativeCustomerID", Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer"));
      }

      //Bestell- und Zahlungsadresse aus Kundendaten setzen
      gSetDefaultShoppingCartAddressIDs(oPortalInfo, oCart, true);

      // Conditions, costs and recalculation run in this order, after the addresses are set, so
      // costs and totals are computed with the final address and condition data before the single
      // save.
      oCart.bSetDefaultConditions(oPortalInfo);
      oCart.bRefreshCosts(oPortalInfo);
      oCart.bRecalc(oPortalInfo);

      return oCart.lSave(oPortalInfo);
    }

    /// <summary>
    /// Picks the customer from the ShopOrderCustomer param, or from the login when that param is 0,
    /// and copies that customer's default shipment and payment addresses into the cart. With
    /// bClearAddressIDs both addresses are set to 0 and no customer lookup is made.
    /// </summary>
    public static void gSetDefaultShoppingCartAddressIDs(PortalInfo oPortalInfo, ShoppingCart oCart, bool bForceSetAddress, bool bClearAddressIDs = false)
    {
      // A nonzero ShopOrderCustomer param takes precedence over the logged-in customer.
      int lCustomerID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer"); //WebPortal-Fall für abweichenden Kunden
      if (lCustomerID == 0)
        lCustomerID = oPortalInfo.oLogInInfo.lCustomerID;

      int lAddressID = 0;
      int lPaymentAddressID = 0;

      // When clearing, both IDs stay 0, and the unconditional set below writes those zeros.
      if (bClearAddressIDs == false)
      {
        if (lCustomerID != 0)
        {
          FastRecordset frsCustomer = DataMethods.gfrsGetFastRecordsetCache(oPortalInfo.oClientInfo, "DefaultShipmentAddress, DefaultPaymentAddress", "tdCustomers", "CustomerID=" + lCustomerID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (!frsCustomer.EOF)
          {
            // The non-short-circuit | means bForceSetAddress overrides both tests. For example,
            // with force on, an existing DeliveryAddressID of 12 and a customer default of 0,
            // lAddressID becomes 0. The cart still keeps 12, because the set below needs a value
            // above 0 unless clearing.
            if (((oCart.oMember.get_lProp("DeliveryAddressID", 0) == 0) | bForceSetAddress))
              if ((frsCustomer[0].lValue > 0 | bForceSetAddress))
                lAddressID = frsCustomer[0].lValue;

            // The payment address follows the same rules as the delivery address, but it reads the
            // second column, DefaultPaymentAddress.
            if (((oCart.oMember.get_lProp("PaymentAddressID", 0) == 0) | bForceSetAddress))
              if ((frsCustomer[1].lValue > 0 | bForceSetAddress))
                lPaymentAddressID = frsCustomer[1].lValue;
          }
        }
      }
      
      //dürfen nur gesetzt werden, wenn sie >0 sind, ansonsten wirft man definitiv vorhandene Werte weg
      if (lAddressID > 0 | bClearAddressIDs)
        oCart.oMember.set_Prop("DeliveryAddressID", lAddressID);

      // Like the delivery address, a zero payment address is written only when bClearAddressIDs is
      // set.
      if (lPaymentAddressID > 0 | bClearAddressIDs)
        oCart.oMember.set_Prop("PaymentAddressID", lPaymentAddressID);
    }

    /// <summary>
    /// Takes the type from the Shop_CurrentShoppingCartType param; 0 maps to type 1.
    /// </summary>
    public static int glGetCurrentShoppingCart(PortalInfo oPortalInfo)
    {
      int lTypeID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShoppingCartType");
      if (lTypeID == 0)
        lTypeID = 1;

      return glGetCurrentShoppingCart(oPortalInfo, lTypeID);
    }

    /// <summary>
    /// Resolves the cart in up to three steps. First comes the representative-customer lookup, then
    /// the session param, which may be checked against the shop, and last a database lookup for
    /// logged-in users. Returns 0 when none of them finds a cart.
    /// </summary>
    public static int glGetCurrentShoppingCart(PortalInfo oPortalInfo, int lTypeID)
    {
      int lID;

      int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);

      // The representative path applies only inside a shop that has
      // SeperateRepresentativeCustomerCarts and when a ShopOrderCustomer is set. Otherwise control
      // falls through to the param-based lookup.
      if (lShopID > 0)
      {
        bool bSeperateRepresentativeCustomerCarts = DataTypeFunctions.gbCBool(DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "SeperateRepresentativeCustomerCarts", "tdWPShops", "ShopID=" + lShopID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
        if (bSeperateRepresentativeCustomerCarts == true)
        {
          //Shop-Warenkorb muss dem aktuellen Shopbesteller zugewiesen sein (manuell ausgelöst)
          int lRepresentativeCustomerID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer");
          if (lRepresentativeCustomerID > 0)
          {
            // Matches carts of the current shop or of shop 0, so a cart without a shop is also
            // accepted here.
            lID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCarts", "CartType=" + lTypeID + " AND AddressID=" + oPortalInfo.oLogInInfo.lAddressID + " AND ContactID=" + oPortalInfo.oLogInInfo.lContactID + " AND (ShopID=0 OR ShopID=" + lShopID + ")" + "AND RepresentativeCustomerID = " + lRepresentativeCustomerID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Stored and returned even when the lookup gives 0. In that case the current-cart
            // param for this type is reset to 0 and the later steps are skipped.
            gbSetCurrentShoppingCart(oPortalInfo, lID, lTypeID);
            return lID;
          }
        }
      }

      lID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "Shop_CurrentShoppingCart_" + lTypeID);

      //Sicherstellen, dass der eingetragene Warenkorb auch zum eingetragenen Shop gehört
      if (lID != 0 && GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalShop_CheckShopIDOnCart", false) == true)
      {
        //Warenkorb-ShopID holen
        int lCartShopID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShopID", "tdWPShoppingCarts", "ShoppingCartID=" + lID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        //kann 0 sein (Globaler Warenkorb)
        //kein Shop gesetzt (Shop #0) aber Warenkorb hat einen Shop: alaso ungültig
        if ((lCartShopID != 0) && (lShopID != 0) && (lShopID != lCartShopID))
        {
          // Reached only when the cart and the current shop both have nonzero and different shops.
          // For example, cart shop 3 in shop 5 is discarded, while cart shop 0, or no current
          // shop, keeps the ID.
          lID = 0;
        }
      }

      //wenn noch nicht, aus DB versuchen aufzulösen
      if (lID == 0 && oPortalInfo.oLogInInfo.bLoggedIn)
      {
        // msShoppingCartClause appends the optional configurable filter, which the representative
        // lookup above does not use.
        lID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShoppingCartID", "tdWPShoppingCarts", "CartType=" + lTypeID + " AND AddressID=" + oPortalInfo.oLogInInfo.lAddressID + " AND ContactID=" + oPortalInfo.oLogInInfo.lContactID + " AND (ShopID=0 OR ShopID=" + ShopFunctions.glGetCurrentShopID(oPortalInfo) + ")" + msShoppingCartClause(oPortalInfo), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        // Unlike the representative path, a failed lookup leaves the stored param unchanged.
        if (lID != 0)
          gbSetCurrentShoppingCart(oPortalInfo, lID, lTypeID);
      }

      // Anonymous users get only the param value, which is 0 if no cart was stored for this type.
      return lID;
    }

    public static bool gbSetCurrentShoppingCart(PortalInfo oPortalInfo, int lShoppingCartID)
    {
      return gbSetCurrentShoppingCart(oPortalInfo, lShoppingCartID, 1);
    }

    /// <summary>
    /// Only writes the param and always returns true. It does not check that the cart exists or
    /// belongs to the user.
    /// </summary>
    public static bool gbSetCurrentShoppingCart(PortalInfo oPortalInfo, int lShoppingCartID, int lTypeID)
    {
      Toolfunctions.gbSetWebPortalParam(oPortalInfo, "Shop_CurrentShoppingCart_" + lTypeID, lShoppingCartID);
      return true;
    }

    /// <summary>
    /// Reads the currency of the template customer, not of the logged-in customer.
    /// </summary>
    public static string gsGetCurrUnit(PortalInfo oPortalInfo)
    {
      int lCustID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
      string sSymbol = DataMethods.gsGetDBValueCache(oPortalInfo.oClientInfo, "CurrencyUnit", "tdCustomers", "CustomerID=" + lCustID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      // An empty or missing CurrencyUnit falls back to "EUR".
      if (string.IsNullOrEmpty(sSymbol))
        sSymbol = "EUR";

      return sSymbol;
    }

    public static string gsGetTaxText(PortalInfo oPortalInfo)
    {
      return gsGetTaxText(oPortalInfo, 0);
    }

    /// <summary>
    /// Builds the VAT label from the net or gross text property, translated into the portal
    /// language. $1 is replaced by the rate only when the rate is nonzero, and $2 is always
    /// replaced by the rate.
    /// </summary>
    public static string gsGetTaxText(PortalInfo oPortalInfo, decimal cTaxRate)
    {
      bool bNet = gbNetPrices(oPortalInfo);
      string sText;

      if (bNet)
        sText = GeneralProperties.gsGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalShop_VATTextNet");
      else
        sText = GeneralProperties.gsGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalShop_VATTextGross");

      sText = Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, sText, oPortalInfo.sLanguage);

      // A zero rate removes $1 together with one adjacent space. For example, "incl. $1 VAT"
      // becomes "incl. VAT" and not "incl.  VAT". The three replacements cover a space before the
      // placeholder, a space after it, and no space.
      if (cTaxRate == 0)
      {
        sText = StringFunctions.Replace(sText, " $1", "", true);
        sText = StringFunctions.Replace(sText, "$1 ", "", true);
        sText = StringFunctions.Replace(sText, "$1", "", true);
      }
      else
        sText = StringFunctions.Replace(sText, "$1", DataTypeFunctions.gsCStr(cTaxRate) + "%", true);

      // Runs for every rate, so a $2 with rate 0 is rendered as 0 followed by "%".
      sText = StringFunctions.Replace(sText, "$2", DataTypeFunctions.gsCStr(cTaxRate) + "%", true);

      return sText;
    }

    /// <summary>
    /// Returns true when the customer's PriceType is 0. The first call in a session reads it from
    /// the logged-in customer, or from the template customer when nobody is logged in or the
    /// customer ID is 0, and stores it in the session cache. Later calls use only the cached value.
    /// </summary>
    public static bool gbNetPrices(PortalInfo oPortalInfo)
    {
      SessionCache oCache = oPortalInfo.oClientInfo.oSessionCache;
      if (oCache.gbExistsValue("WebPortal", "Shop", "PriceType"))
      {
        // A cached value wins even if the user logs in later, until something clears
        // WebPortal/Shop/PriceType.
        return oCache.glGetValue("WebPortal", "Shop", "PriceType", 0) == 0;

      }
      else
      {
        int lCustomerID = 0;
        if (oPortalInfo.oLogInInfo.bLoggedIn)
          lCustomerID = oPortalInfo.oLogInInfo.lCustomerID;

        if (lCustomerID == 0)
          lCustomerID = ProductFunctions.glGetTemplateCustomer(oPortalInfo);

        // A missing customer row gives 0, which counts as net prices.
        int lType = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PriceType", "tdCustomers", "CustomerID=" + lCustomerID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

        //In Session cachen
        oCache.gbSetValue("WebPortal", "Shop", "PriceType", lType);

        return lType == 0;
      }
    }

    /// <summary>
    /// Runs load, recalc and save in that order and returns false at the first step that fails. A
    /// save result of 0 counts as failure.
    /// </summary>
    public static bool gbRecalcShoppingCart(PortalInfo oPortalInfo, int lShoppingCartID)
    {
      ShoppingCart oCart = new ShoppingCart();

      //Warenkorb laden
      if (oCart.bLoad(oPortalInfo, lShoppingCartID) == false)
        return false;

      if (oCart.bRecalc(oPortalInfo) == false)
        return false;

      if (oCart.lSave(oPortalInfo) == 0)
        return false;

      return true;
    }

    /// <summary>
    /// Removes positions one at a time through ShopFunctions.gbRemovePos and not with one bulk
    /// delete, then recalculates the cart. Always returns true, whether or not the recalculation
    /// succeeded.
    /// </summary>
    public static bool gbClearShoppingCart(PortalInfo oPortalInfo, int lShoppingCartID)
    {
      //Alle Positionen löschen
      FastRecordset frs = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "PosID", "tdWPShoppingCartPos", "ShoppingCartID=" + lShoppingCartID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      // The PosID list is fetched once before any removal, so removals do not change which rows
      // this loop visits.
      while (!frs.EOF)
      {
        ShopFunctions.gbRemovePos(oPortalInfo, frs[0].lValue);
        frs.MoveNext();
      }

      //Warenkorb aktualisieren
      gbRecalcShoppingCart(oPortalInfo, lShoppingCartID);

      return true;
    }

    /// <summary>
    /// Updates the delivery address of the current cart. It clears the cached tax delivery country
    /// first, then refreshes prices and recalculates. Only the load and the final save decide the
    /// result.
    /// </summary>
    public static bool gbSetDeliveryAddressID(PortalInfo oPortalInfo, int lAddressID)
    {
      ShoppingCart oCart = new ShoppingCart();

      int lShoppingCartID = glGetCurrentShoppingCart(oPortalInfo);
      // The cached DeliveryCountry is cleared before the change, so later tax lookups in this
      // session must resolve the country again.
      oPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Tax", "DeliveryCountry");

      //Warenkorb laden
      if (oCart.bLoad(oPortalInfo, lShoppingCartID) == false)
        return false;

      oCart.oMember.set_Prop("DeliveryAddressID", lAddressID);
      // The new address is written to the database row directly and also set on the loaded object,
      // so the stored row already holds it while prices are refreshed and recalculated.
      DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCarts", "DeliveryAddressID=" + lAddressID, "ShoppingCartID=" + lShoppingCartID);
      oCart.bRefreshPrices(oPortalInfo);
      oCart.bRecalc(oPortalInfo);

      // The results of bRefreshPrices and bRecalc are not checked, and only a failed save returns
      // false.
      if (oCart.lSave(oPortalInfo) == 0)
        return false;

      return true;
    }

    /// <summary>
    /// Returns 0 when there is no current cart or it cannot be loaded, so 0 means both "not set"
    /// and "unavailable".
    /// </summary>
    public static int glGetDeliveryAddressID(PortalInfo oPortalInfo)
    {
      ShoppingCart oCart = new ShoppingCart();
      int lShoppingCartID = glGetCurrentShoppingCart(oPortalInfo);

      if (lShoppingCartID == 0)
        return 0;

      if (oCart.bLoad(oPortalInfo, lShoppingCartID) == false)
        return 0;

      return oCart.oMember.get_lProp("DeliveryAddressID", 0);
    }

    /// <summary>
    /// Unlike gbSetDeliveryAddressID, this does not refresh prices, recalculate or clear the tax
    /// cache. It only sets the ID and saves.
    /// </summary>
    public static bool gbSetPaymentAddressID(PortalInfo oPortalInfo, int lAddressID)
    {
      ShoppingCart oCart = new ShoppingCart();

      int lShoppingCartID = glGetCurrentShoppingCart(oPortalInfo);

      //Warenkorb laden
      if (oCart.bLoad(oPortalInfo, lShoppingCartID) == false)
        return false;

      // There is no check that lAddressID is nonzero, so passing 0 clears the payment address.
      oCart.oMember.set_Prop("PaymentAddressID", lAddressID);

      if (oCart.lSave(oPortalInfo) == 0)
        return false;

      return true;
    }

    public static int glGetPaymentAddressID(PortalInfo oPortalInfo)
    {
      ShoppingCart oCart = new ShoppingCart();
      int lShoppingCartID = glGetCurrentShoppingCart(oPortalInfo);

      if (lShoppingCartID == 0)
        return 0;

      if (oCart.bLoad(oPortalInfo, lShoppingCartID) == false)
        return 0;

      return oCart.oMember.get_lProp("PaymentAddressID", 0);
    }

    public static bool gbValidateShoppingCart(PortalInfo oPortalInfo, int lCartID, ref string sErrMsg)
    {
      return gbValidateShoppingCart(oPortalInfo, lCartID, ref sErrMsg, false);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets a translated sErrMsg and returns
    /// false. On success sErrMsg is left unchanged.
    /// </summary>
    public static bool gbValidateShoppingCart(PortalInfo oPortalInfo, int lCartID, ref string sErrMsg, bool bCheckShipmentCondition)
    {
      ClientInfo oClientInfo = oPortalInfo.oClientInfo;
      // A cart ID of 0 is rejected before any database access.
      if (lCartID == 0)
      {
        sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Der Warenkorb konnte nicht ermittelt werden.", oPortalInfo.sLanguage);
        return false;
      }

      // A missing cart row also reads as 0 and is reported as a missing payment condition.
      int lPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (lPaymentCondition == 0)
      {
        sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Keine Zahlungsbedingung angegeben.", oPortalInfo.sLanguage);
        return false;
      }

      // The shipment condition is checked only when bCheckShipmentCondition is set. The
      // two-argument overload passes false.
      if (bCheckShipmentCondition)
      {
        string sShipmentCondition = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (string.IsNullOrEmpty(sShipmentCondition))
        {
          sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Keine Versandart angegeben.", oPortalInfo.sLanguage);
          return false;
        }
      }

      // The payment condition leads to its collection type. The IsCreditCard and HasBankAccount
      // flags of that type decide which payment fields are required.
      string sCollectionType = DataMethods.gsGetDBValue(oClientInfo, "CollectionType", "tdPaymentConditions", "ConditionID=" + lPaymentCondition, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      FastRecordset frsCollectionType = DataMethods.gfrsGetFastRecordset(oClientInfo, "IsCreditCard,HasBankAccount", "tdCollectionTypes", "CollectionTypeID=" + DataTools.gsStr2Sql(sCollectionType), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

      if (frsCollectionType.EOF)
      {
        sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Die Zahlungsbedingung konnte nicht ausgewertet werden.", oPortalInfo.sLanguage);
        return false;
      }

      // Payment data is loaded only when at least one flag is set. Collection types with neither
      // flag need no tdWPShoppingCartPayment row.
      if (frsCollectionType[0].bValue || frsCollectionType[1].bValue)
      {
        Recordset rsPaymentData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPShoppingCartPayment", "ShoppingCartID=" + lCartID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

        // Card checks stop at the first empty field. The month and year of the expiry date share
        // one message.
        if (frsCollectionType[0].bValue) //Credit Card
        {
          if (rsPaymentData.EOF)
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Keine Kreditkarten-Daten angegeben.", oPortalInfo.sLanguage);
            return false;
          }
          if (string.IsNullOrEmpty(rsPaymentData["CreditCard"].sValue))
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Kreditkarte wurde nicht angegeben.", oPortalInfo.sLanguage);
            return false;
          }
          if (string.IsNullOrEmpty(rsPaymentData["CreditCardNumber"].sValue))
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Kreditkartennummer wurde nicht angegeben.", oPortalInfo.sLanguage);
            return false;
          }
          if (string.IsNullOrEmpty(rsPaymentData["CreditCardHolder"].sValue))
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Kreditkarteninhaber wurde nicht angegeben.", oPortalInfo.sLanguage);
            return false;
          }
          if (string.IsNullOrEmpty(rsPaymentData["CreditCardValidToYear"].sValue))
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Kreditkartengültigkeit wurde nicht angegeben.", oPortalInfo.sLanguage);
            return false;
          }
          if (string.IsNullOrEmpty(rsPaymentData["CreditCardValidToMonth"].sValue))
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Kreditkartengültigkeit wurde nicht angegeben.", oPortalInfo.sLanguage);
            return false;
          }
        }

        // If both flags are set, the bank checks run only after all card checks pass.
        if (frsCollectionType[1].bValue) //Bank Account
        {
          if (rsPaymentData.EOF)
          {
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Keine Bank-Daten angegeben.", oPortalInfo.sLanguage);
            return false;
          }

          // When BankNumber or BankAccountNumber is present, all three classic fields are
          // required. Only if both are empty does the IBAN/BIC branch apply, and there only the
          // IBAN is required. For example, a BIC alone fails with "IBAN wurde nicht angegeben".
          if (!rsPaymentData["BankNumber"].sValue.bIsNullOrEmpty() || !rsPaymentData["BankAccountNumber"].sValue.bIsNullOrEmpty())
          {
            if (string.IsNullOrEmpty(rsPaymentData["Bank"].sValue))
            {
              sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bank wurde nicht angegeben.", oPortalInfo.sLanguage);
              return false;
            }
            if (string.IsNullOrEmpty(rsPaymentData["BankNumber"].sValue))
            {
              sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bankleitzahl wurde nicht angegeben.", oPortalInfo.sLanguage);
              return false;
            }
            if (string.IsNullOrEmpty(rsPaymentData["BankAccountNumber"].sValue))
            {
              sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Kontonummer wurde nicht angegeben.", oPortalInfo.sLanguage);
              return false;
            }
          }
          else if (!rsPaymentData["BankIBAN"].sValue.bIsNullOrEmpty() || !rsPaymentData["BankBIC"].sValue.bIsNullOrEmpty())
          {
            if (string.IsNullOrEmpty(rsPaymentData["BankIBAN"].sValue))
            {
              sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "IBAN wurde nicht angegeben.", oPortalInfo.sLanguage);
              return false;
            }
          }
          else
          {
            // Every bank field is empty, which counts the same as a missing payment row.
            sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Keine Bank-Daten angegeben.", oPortalInfo.sLanguage);
            return false;
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Re-adds each source position to the target cart through ShopFunctions.glAddProductToCart,
    /// then deletes all source positions and optionally the source cart. A before event and an
    /// after event frame the whole move, and an after event runs for each position. Always returns
    /// true.
    /// </summary>
    public static bool gbMoveAllPosToCart(PortalInfo oPortalInfo, int lSourceCartID, int lTargetCartID, bool bDeleteSourceCart)
    {
      //Hinweis: Positionen werden auch zusammengefasst

      ClientInfo oClientInfo = oPortalInfo.oClientInfo;

      int lTargetPosID;
      // The same property set is passed to the before and after MoveAllCartPos events, and each
      // position gets its own object for MoveCartPos.
      DynamicObject oDyn = new DynamicObject();
      oDyn.set_Prop("PortalInfo", oPortalInfo);
      oDyn.set_Prop("SourceCartID", lSourceCartID);
      oDyn.set_Prop("TargetCartID", lTargetCartID);
      // The before event is raised before the source positions are read.
      SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "MoveAllCartPos", "", oDyn);

      //Positionen des Quellwarenkorbs holen
      Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPShoppingCartPos", "ShoppingCartID=" + lSourceCartID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

      //Neue Warenkorbposition im Zielwarenkorb anlegen
      while (!rs.EOF)
      {
        // Only product, variant and quantity are copied. Other position columns come from whatever
        // glAddProductToCart sets on the target.
        lTargetPosID = ShopFunctions.glAddProductToCart(oPortalInfo, rs["ProductID"].lValue, rs["VariantID"].lValue, rs["Quantity"].cValue, lTargetCartID);

        oDyn = new DynamicObject();
        oDyn.set_Prop("PortalInfo", oPortalInfo);
        oDyn.set_Prop("SourcePosID", rs["PosID"].lValue);
        oDyn.set_Prop("TargetPosID", lTargetPosID);
        // Handlers receive both position IDs and can copy extra position data before the source
        // rows are deleted below.
        SysEvents.gbRaiseAfterEventObject(oClientInfo, "WebPortal", "MoveCartPos", "", oDyn);

        rs.MoveNext();
      }

      oDyn = new DynamicObject();
      oDyn.set_Prop("PortalInfo", oPortalInfo);
      oDyn.set_Prop("SourceCartID", lSourceCartID);
      oDyn.set_Prop("TargetCartID", lTargetCartID);
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "WebPortal", "MoveAllCartPos", "", oDyn);

      //Alte Warenkorbpositionen des Quell-Warenkorbs entfernen
      DataMethods2.glDBDelete(oClientInfo, "tdWPShoppingCartPos", "ShoppingCartID=" + lSourceCartID);

      //Quell-Warenkorb entfernen
      if (bDeleteSourceCart)
        DataMethods2.glDBDelete(oClientInfo, "tdWPShoppingCarts", "ShoppingCartID=" + lSourceCartID);

      // Source positions are removed with a direct delete and not through gbRemovePos, and the
      // source cart is removed only with bDeleteSourceCart.
      return true;
    }

    /// <summary>
    /// Clears the positions first, through gbClearShoppingCart and its per-position removal, and
    /// then deletes the cart row. Always returns true.
    /// </summary>
    public static bool gbDeleteCart(PortalInfo oPortalInfo, int lCartID)
    {
      gbClearShoppingCart(oPortalInfo, lCartID);
      DataMethods2.glDBDelete(oPortalInfo.oClientInfo, "tdWPShoppingCarts", "ShoppingCartID=" + lCartID);

      return true;
    }

    /// <summary>
    /// Returns an extra SQL condition from the WebPortal_ShoppingCartClause property after web
    /// portal params are replaced, prefixed with " AND ", or "" when the property is empty. It is
    /// appended directly to the WHERE text built in glGetCurrentShoppingCart.
    /// </summary>
    internal static string msShoppingCartClause(PortalInfo oPortalInfo)
    {
      string sClause = GeneralProperties.gsGetGeneralProperty(oPortalInfo.oClientInfo, "WebPortal_ShoppingCartClause");
      if (string.IsNullOrEmpty(sClause))
        return "";

      sClause = Toolfunctions.gsReplaceWPParams(oPortalInfo, sClause);
      return " AND " + sClause;
    }


    #region "Shopping Cart Position"

    /// <summary>
    /// Marks positions that are blocked by the current shop's order locks and returns false if any
    /// position is blocked. Each examined position gets its ProductOrderLock flag and info text
    /// written, so stale marks from earlier runs are reset.
    /// </summary>
    public static bool gbCheckProductOrderLocks(PortalInfo oPortalInfo, int lCartID, ref string sErrMsg)
    {
      ClientInfo oClientInfo = oPortalInfo.oClientInfo;
      bool bResult = true;

      string sGeneralErrormsg = string.Empty;

      //bestimmte Shop ermitteln.
      //Hintergrund: Die Sperren für die Bestellung können für jeden Shop individuell definiert werden und greifen somit nur wenn der Artikel im jeweiligen Shop bestellt wird.
      int lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);

      // Skipped entirely, returning true, when there is no cart, no current shop, or no lock rows
      // for that shop.
      if ((lCartID > 0 && lShopID > 0) && DataMethods.glGetDBCount(oClientInfo, "tdWPShopProductOrderLocks", "ShopID=" + lShopID, "*", PublicEnums.wfEnumDataSources.wfDataSourceClient) > 0)
      {
        // Fixed positions and coupon positions are never checked for locks.
        Recordset rsCartPos = DataMethods.grsGetDBRecordset(oClientInfo, "PosID, ProductID, VariantID", "tdWPShoppingCartPos", "FixedPos=0 AND CouponNumberID IS NULL AND ShoppingCartID=" + lCartID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

        while (!rsCartPos.EOF)
        {
          bool bProductOrderLocked = false;
          string sInfoText = string.Empty;

          //Bestellsperren für den Shop ermitteln
          Recordset rsLocks = DataMethods.grsGetDBRecordset(oClientInfo, "pol.ShowConditionID, pol.ReverseCondition, polt.InfoText, polt.GeneralErrorText", "tdWPShopProductOrderLocks pol LEFT JOIN tdWPShopProductOrderLockTexts polt ON polt.ShopProductOrderLockID=pol.ShopProductOrderLockID AND polt.LanguageID=" + oPortalInfo.sLanguage.gs2Sql(), "ShopID=" + lShopID, "", "SortIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);

          int lPosID, lProductID, lVariantID;
          bool bReverseCondition;

          // Locks are tried in SortIndex order. The first lock whose condition holds decides the
          // position's info text.
          while (!rsLocks.EOF)
          {
            lPosID = rsCartPos["PosID"].lValue;
            lProductID = rsCartPos["ProductID"].lValue;
            lVariantID = rsCartPos["VariantID"].lValue;
            bReverseCondition = rsLocks["ReverseCondition"].bValue;

            // These params are set before each condition check, so the show condition is evaluated
            // for this position's product and variant.
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "ShoppingCartPosID", lPosID);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "ProductID", lProductID);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "VariantID", lVariantID);

            DynamicObject oDyn = new DynamicObject();
            // oDyn is new for each lock. The properties the check puts into it are what
            // msReplaceProductOrderLockTextPlaceholders later inserts into the texts.
            bool bCheckResult = Toolfunctions.gbCheckShowCondition(oPortalInfo, rsLocks["ShowConditionID"].lValue, 0, 0, oDyn);

            // ReverseCondition inverts the check, so the lock applies when the condition does not
            // hold.
            if (bReverseCondition)
              bCheckResult = !bCheckResult;

            if (bCheckResult)
            {
              //wenn die konfigurierte bedingung auf die vorliegende bestellposition zutrifft, jaber eine sperre existiert
              bProductOrderLocked = true;
              sInfoText = msReplaceProductOrderLockTextPlaceholders(oPortalInfo, rsCartPos["PosID"].lValue, lProductID, rsLocks["InfoText"].sValue, oDyn);

              // Only the first non-empty GeneralErrorText found in the whole cart is kept. Later
              // locked positions do not overwrite it.
              if (sGeneralErrormsg.bIsNullOrEmpty() && rsLocks["GeneralErrorText"].sValue.bIsNotNullOrEmpty())
                sGeneralErrormsg = msReplaceProductOrderLockTextPlaceholders(oPortalInfo, rsCartPos["PosID"].lValue, lProductID, rsLocks["GeneralErrorText"].sValue, oDyn);
                
              // After the first matching lock, the remaining locks for this position are skipped.
              break;
            }

            rsLocks.MoveNext();
          }
          
          //die ermittelten daten an die betroffene Warenkorbposition per SQL-Statement übergeben, somit können sie bei bedarf angezeigt werden.
          if (bProductOrderLocked)
            bResult = false;

          // Written for every examined position, with flag 0 and an empty text when it is
          // unlocked.
          DataMethods2.glDBUpdate(oClientInfo, "tdWPShoppingCartPos", "ProductOrderLock=" + DataTypeFunctions.glCInt(bProductOrderLocked) + ", ProductOrderLockInfoText=" + sInfoText.gs2Sql(), "PosID=" + rsCartPos["PosID"].lValue);

          rsCartPos.MoveNext();
        }
      }

      //wenn zumindest für eine Position die Bedingung zutreffend ist, wird false zurückgegeben.
      if (!bResult)
      {
        // The shop's general lock text, when one was found, replaces the default translated
        // message.
        if (sGeneralErrormsg.bIsNotNullOrEmpty())
          sErrMsg = sGeneralErrormsg;
        else
          sErrMsg = Dictionary.gsTranslateUserLanguage(oClientInfo, "Es befinden sich Artikel im Warenkorb, welche nicht in der gewünschten Kombination bestellt werden können. Bitte überprüfen Sie die einzelnen Positionen.", oPortalInfo.sLanguage);
      }

      return bResult;
    }
    
    /// <summary>
    /// Replaces $Name$ placeholders with the properties of oDyn and then with position and product
    /// values. Text without any "$" is returned unchanged.
    /// </summary>
    private static string msReplaceProductOrderLockTextPlaceholders(PortalInfo oPortalInfo, int lShoppingCartPosID, int lProductID, string sProductOrderLockText, DynamicObject oDyn)
    {
      ClientInfo oClientInfo = oPortalInfo.oClientInfo;

      if (sProductOrderLockText.Length > 0 && sProductOrderLockText.Contains("$"))
      {
        foreach (DynamicObjectProperty prop in oDyn)
        {
          // Properties on this exclusion list are never used as placeholders, even if the text
          // contains $Name$ for them.
          if (prop.sName != "PortalInfo" &&
              prop.sName != "ConditionID" &&
              prop.sName != "ElementID" &&
              prop.sName != "PageID" &&
              prop.sName != "Show" &&
              prop.sName != "PortalInfo")
          {
            string sKey = "$" + prop.sName + "$";

            if (sProductOrderLockText.Contains(sKey))
            {
              string sValue = prop.vntValue.ToString();

              //Zahlenwerte auf 3 Nachkommastellen runden, da Zahlen im Backend auf 6 Nk ermittelt werden
              switch (prop.sName)
              {
                // Stock and ProductQuantity values are formatted through gsFormatUnit with an
                // empty unit argument. All other properties are inserted with ToString.
                case "Stock":
                case "ProductQuantity":
                  sValue = ProductUnit.gsFormatUnit(oClientInfo, lProductID, "", DataTypeFunctions.gcCCur(sValue));
                  break;
              }

              sProductOrderLockText = sProductOrderLockText.Replace(sKey, sValue);
            }
          }
        }

        // These fixed placeholders are resolved after the oDyn properties, from the product row
        // and from the position row.
        if (sProductOrderLockText.Contains("$BaseUnit$"))
          sProductOrderLockText = sProductOrderLockText.Replace("$BaseUnit$", DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));

        if (sProductOrderLockText.Contains("$CartPosQuantity$"))
        {
          decimal cPosQuantity = DataMethods.gcGetDBValue(oClientInfo, "Quantity", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);
          string sPosUnit = DataMethods.gsGetDBValue(oClientInfo, "Unit", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

          sProductOrderLockText = sProductOrderLockText.Replace("$CartPosQuantity$", ProductUnit.gsFormatUnit(oClientInfo, lProductID, sPosUnit, cPosQuantity));
        }
        
        if (sProductOrderLockText.Contains("$CartPosUnit$"))
          sProductOrderLockText = sProductOrderLockText.Replace("$CartPosUnit$", DataMethods.gsGetDBValue(oClientInfo, "Unit", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient));
        // Stock comes from the condition's oDyn and defaults to 0. It is converted into the
        // position's unit, with the converted amount written back into cStock, and then formatted
        // in that unit.
        if (sProductOrderLockText.Contains("$StockInCartPosUnit$"))
        {
          decimal cStock = oDyn.get_cProp("Stock", decimal.Zero);
          string sUnit = DataMethods.gsGetDBValue(oClientInfo, "Unit", "tdWPShoppingCartPos", "PosID=" + lShoppingCartPosID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

          //Umrechnung auf Einheit der Warenkorbposition                  
          string sErrMsg = string.Empty;
          decimal cNewFactor = 0;
          int lRoundUpToFigure = -1;

          ProductUnit.gbConvertToTargetUnit(oClientInfo, cStock, sUnit, lProductID, ref cStock, ref sErrMsg, ref cNewFactor, ref lRoundUpToFigure, true);
          sProductOrderLockText = sProductOrderLockText.Replace("$StockInCartPosUnit$", ProductUnit.gsFormatUnit(oClientInfo, lProductID, sUnit, cStock));
        }
      }

      return sProductOrderLockText;
    }
    #endregion
  }
}
