/*
 * Turns the current web shop cart into a saved sales order, then links the cart's documents,
 * coupons and follow-up cart state to that order. glCreateSalesOrder checks the cart (expired
 * coupons, positions, payment condition), works out the customer or prospect, order type and
 * division, and builds the order header, bank data, addresses and one order position per cart
 * position. It then adds shipment and payment cost positions and saves the order.
 * gAfterOrderFinalSave has to run after the save, because it uses the new order ID and the
 * OrderPosID and PosNumber values on the positions; glCreateSalesOrder calls it unless told not
 * to. At many steps a WebPortal event gets a DynamicObject whose values it may change, and every
 * failure adds a translated message to oPortalInfo.oClientInfo.oErrors and yields 0.
 */
using dorrador.TalsaLor.Sales.Orders;
using System;
namespace dorrador.FrontendApp.WebPortal.Shop
{
    /// <summary>
    /// Stateless helper class: every public and private member is static, and the nested
    /// CreateSalesOrderArchiveDocument only carries the parameters for one archive call.
    /// </summary>
    public class SalesOrders
    {
        /// <summary>
        /// Shortest overload: saves the order as final, moves the finished cart to the
        /// WPSHOPPINGCART_STORED type and runs gAfterOrderFinalSave.
        /// </summary>
        public static int glCreateSalesOrder(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo)
        {
            return glCreateSalesOrder(oPortalInfo, true, (int)Sys.wfEnumCartTypes.WPSHOPPINGCART_STORED);
        }
        /// <summary>
        /// Like the one-argument overload, but the caller decides whether the save is final; the
        /// cart still ends up as WPSHOPPINGCART_STORED.
        /// </summary>
        public static int glCreateSalesOrder(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, bool bFinalSave)
        {
            return glCreateSalesOrder(oPortalInfo, bFinalSave, (int)Sys.wfEnumCartTypes.WPSHOPPINGCART_STORED);
        }

        /// <summary>
        /// Lets the caller pick the cart type that gAfterOrderFinalSave writes into
        /// tdWPShoppingCarts.CartType; finalization still runs.
        /// </summary>
        public static int glCreateSalesOrder(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, bool bFinalSave, int lShoppingCartTargetType)
        {
            return glCreateSalesOrder(oPortalInfo, bFinalSave, lShoppingCartTargetType, false);
        }

        /// <summary>
        /// Returns the new order ID, or 0 when any check or step fails, with the reason added to
        /// oErrors. The order is only written at the end through
        /// SalesOrderMethodsT.glSaveSalesOrder, so an early return leaves no order behind. Some
        /// side effects happen before that point: an expired coupon position is removed from the
        /// cart, a new customer or bank data row may be inserted, and sale coupon numbers may be
        /// generated and written to cart positions. When bDontFinalizeOrder is true, the caller has
        /// to run gAfterOrderFinalSave itself.
        /// </summary>
        public static int glCreateSalesOrder(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, bool bFinalSave, int lShoppingCartTargetType, bool bDontFinalizeOrder)
        {
            // The shop ID limits the shop queries below (tdWPShops settings, payment order types,
            // warehouse, order source, reference text).
            var lShopID = ShopFunctions.glGetCurrentShopID(oPortalInfo);
            string sShopWhere = string.Empty;

            // sShopWhere stays empty when no current shop ID is found; it is reused for the later
            // tdWPShops lookups of OrderSource and OrderReferenceText.
            if (lShopID != 0)
                sShopWhere = "ShopID=" + lShopID;

            // A cart ID of 0 means no current cart could be found for this portal session, so
            // there is nothing to order.
            int lShoppingCart = ShoppingCartFunctions.glGetCurrentShoppingCart(oPortalInfo);

            if (lShoppingCart == 0)
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Ermitteln des Warenkorbs"));
                return 0;
            }

            // cart aus db laden

            ShoppingCart oCart = new ShoppingCart();

            // The loaded cart object supplies header values used later: payment condition,
            // shipment condition, costs, addresses, texts, delivery date and main tax key.
            if (!oCart.bLoad(oPortalInfo, lShoppingCart))
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Lesen des Warenkorbs"));
                return 0;
            }

            // wurden gutscheinnummern im warenkorb verwendet? gültigkeitsdatum prüfen

            Sys.Data.FastRecordset oFastRs = Sys.Data.DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo,
                "P.PosID, C.ValidFrom, C.ValidTo, CN.CouponNumber ",
                "tdWPShoppingCartPos P INNER JOIN tdCouponNumbers CN ON CN.NumberID = P.CouponNumberID INNER JOIN tdCoupons C ON C.CouponID = CN.CouponID",
                "P.ShoppingCartID=" + lShoppingCart + " AND P.CouponNumberID IS NOT NULL", "");

            // Walks every cart position that redeems a coupon number. Field 0 is PosID, field 2 is
            // the coupon's ValidTo and field 3 is the printed coupon number, following the column
            // order of the select above.
            while (!oFastRs.EOF)
            {
                // ValidTo is read as text first, so a position whose coupon has no valid-to value
                // (not a date) never counts as expired.
                string sDateValidTo = oFastRs[2].sValue;

                if (Sys.Tools.DataTypeFunctions.gbDate(sDateValidTo))
                {
                    // Adding one day keeps the coupon usable for the whole ValidTo day: a ValidTo
                    // stored at midnight is only exceeded once the following midnight has passed.
                    // Only the end date is compared; ValidFrom is selected but plays no part here.
                    if (oFastRs[2].dtValue.AddDays(1) < DateTime.Now)
                    {
                        // The expired position is deleted from the cart before returning 0. On the
                        // next attempt the cart no longer holds it, so the customer can order
                        // after seeing the message. Only the first expired coupon found is handled
                        // per call.
                        ShopFunctions.gbRemovePos(oPortalInfo, oFastRs[0].lValue);

                        oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Im Warenkorb befand sich ein abgelaufener Gutschein (Nummer: " + oFastRs[3].sValue +
                            "). Dieser Gutschein wurde aus dem Warenkorb entfernt.", oPortalInfo.sLanguage));
                        return 0;
                    }
                }

                oFastRs.MoveNext();
            }



            // zahlungsbedingung speichern
            int lPaymentCondition = oCart.oMember.get_lProp("PaymentCondition", 0);

            // load pos
            Sys.Data.Recordset rsShoppingCartPos = Sys.Data.DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdWPShoppingCartPos", "ShoppingCartID=" + lShoppingCart + " AND NoOrderPos=0", "", "PosID");

            // Only positions with NoOrderPos=0 become order positions, ordered by PosID; the same
            // filter is used again for the cost split in mbAddShipmentPaymentPos.
            if (rsShoppingCartPos.EOF)
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Der Warenkorb enthält keine Positionen"));
                return 0;
            }

            // All four IDs stay 0 for a guest who is not logged in; later steps use 0 as "not
            // known".
            var lCustomerID = 0;
            var lProspectID = 0;
            var lAddressID = 0;
            var lContactID = 0;

            // personendaten
            if (oPortalInfo.oLogInInfo.bLoggedIn)
            {
                lCustomerID = oPortalInfo.oLogInInfo.lCustomerID;
                lAddressID = oPortalInfo.oLogInInfo.lAddressID;
                lContactID = oPortalInfo.oLogInInfo.lContactID;
                lProspectID = oPortalInfo.oLogInInfo.lProspectID;
            }


            // When a representative is logged in, the portal parameter ShopOrderCustomer can name
            // the customer to order for, which replaces the logged-in person's own IDs.
            if (oPortalInfo.oLogInInfo.lRepresentativeID > 0) // Diese Parameter können gesetzt werden, wenn ein Web User eingeloggt ist
            {
                int lOrderCustomer = FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(oPortalInfo, "ShopOrderCustomer");

                if (lOrderCustomer != 0)
                {
                    lCustomerID = lOrderCustomer;
                    
                    // The address comes only from an active customer (InActive=0); an inactive or
                    // unknown customer yields address 0.
                    lAddressID = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AddressID", "tdCustomers",
                        "InActive=0 AND CustomerID=" + lOrderCustomer, 0);
                    
                    // The representative's own contact is not carried over to the chosen customer,
                    // so no contact is set on the order unless the event below supplies one.
                    lContactID = 0;

                    // The prospect is found through the customer's address; with address 0 this
                    // looks up AddressID=0.
                    lProspectID = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ProspectID", "tdProspects",
                        "InActive=0 AND AddressID=" + lAddressID, 0);
                }
            }

            var sLogInfoCustomer = "";
            var oDVLogInCustomer = new Sys.Tools.DynamicObject();
            oDVLogInCustomer.set_Prop("PortalInfo", oPortalInfo);
            // The SalesOrderSetCustomer event receives only the PortalInfo; a handler passes IDs
            // back as properties on the same object.
            Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "SalesOrderSetCustomer", "", oDVLogInCustomer, ref sLogInfoCustomer);

            // Each returned ID only replaces the current value when it is non-zero, so a handler
            // cannot clear an ID; it can only override it.
            if (oDVLogInCustomer.get_lProp("CustomerID") != 0)
                lCustomerID = oDVLogInCustomer.get_lProp("CustomerID");
            if (oDVLogInCustomer.get_lProp("AddressID") != 0)
                lAddressID = oDVLogInCustomer.get_lProp("AddressID");
            if (oDVLogInCustomer.get_lProp("ContactID") != 0)
                lContactID = oDVLogInCustomer.get_lProp("ContactID");
            if (oDVLogInCustomer.get_lProp("ProspectID") != 0)
                lProspectID = oDVLogInCustomer.get_lProp("ProspectID");

            // Wenn bereits eine Kunde gefunden wurde, hier prüfen ob die Kundenzahlungskonditione der Shoppingcartkondition entspricht
            if (Sys.Data.DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerPaymentConditions", "CustomerID=" + lCustomerID.ToString()))
            {
                // The check only applies when the customer has at least one entry in
                // tdCustomerPaymentConditions. Example: a customer with allowed conditions 1 and 3
                // and a cart with condition 2 gets the error; a customer with no entries accepts
                // any condition. With customer ID 0 the query looks up CustomerID=0.
                if (!Sys.Data.DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerPaymentConditions",
                    "ConditionID=" + lPaymentCondition + " AND CustomerID=" + lCustomerID.ToString()))
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Die ausgewählte Zahlungskondition ist nicht freigegeben."));
                    return 0;
                }
            }

            // belegart aus dem shop holen
            int lOrderType = 0;
            // lOrderState stays 0 unless a payment-specific shop entry sets it; a non-zero value
            // becomes the order's ManualOrderState before the save.
            int lOrderState = 0;
            // Division precedence: customer division (if the shop asks for it), else shop
            // DivisionNr, and finally whatever the ChangeSalesOrderType event returns.
            int lDivisionNoWS = 0;

            // Reads the whole shop row; rsShops is kept open and read again later for
            // CreateNewCustomer and FormatSEPAMandat, always guarded by an EOF check.
            var rsShops = Sys.Data.DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdWPShops", sShopWhere, "", "");

            if (!rsShops.EOF)
            {
                // The shop's SalesOrderType is the default order type; without a shop row it stays
                // 0 and the method fails below.
                lOrderType = rsShops.get_Item("SalesOrderType").lValue;

                // With UseCustomerDivisionsId set, the customer's Division is tried first; with
                // customer ID 0 or no division this yields 0.
                if (rsShops.get_Item("UseCustomerDivisionsId").bValue)
                    lDivisionNoWS = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "Division", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0);

                // A zero division, whether the customer had none or the shop does not use customer
                // divisions, falls back to the shop's DivisionNr.
                if (lDivisionNoWS == 0)
                    lDivisionNoWS = rsShops.get_Item("DivisionNr").lValue;
            }

            // This zero check runs before the payment-specific override and the
            // ChangeSalesOrderType event, which may still replace the type afterwards.
            if (lOrderType == 0)
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Ermitteln der Belegart"));
                return 0;
            }
            // pr. zprg ovwrd belegart - ov & status, wenn in shop für zpg cond bestimmt (nicht gesplittet - selber SO)
            var rsShopZpgType = Sys.Data.DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "OrderType, OrderState", "tdWPShopPaymentOrderTypes", "ShopID=" + lShopID + " AND ConditionID=" + lPaymentCondition, "", "");
            // A tdWPShopPaymentOrderTypes row for this shop and payment condition overrides the
            // order type, but only if its OrderType is non-zero; in that case OrderState is taken
            // as well, even when it is 0.
            if (!rsShopZpgType.EOF)
            {
                if (rsShopZpgType[0].lValue != 0)
                {
                    lOrderType = rsShopZpgType[0].lValue;
                    lOrderState = rsShopZpgType[1].lValue;
                }
            }


            string sInfo2 = "";

            var oDV = new Sys.Tools.DynamicObject();
            oDV.set_Prop("OrderType", lOrderType);
            oDV.set_Prop("PortalInfo", oPortalInfo);
            oDV.set_Prop("DivisionNr", lDivisionNoWS);

            // ChangeSalesOrderType gets the current type, division and PortalInfo; a handler
            // changes them by setting the same properties.
            Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "ChangeSalesOrderType", "", oDV, ref sInfo2);

            // Both values are read back unconditionally, so whatever the handler leaves in
            // OrderType and DivisionNr replaces the local values.
            lOrderType = oDV.get_lProp("OrderType");
            lDivisionNoWS = oDV.get_lProp("DivisionNr");

            // IsOffer of the final order type decides below whether a prospect alone is enough or
            // a customer is required.
            bool bIsOffer = Sys.Data.DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "IsOffer", "tdSalesOrderTypes", "OrderType=" + lOrderType, false);

            // wenn kein kunde vorhanden ist, dann im shop prüfen ob kunde anzulegen ist

            if (lCustomerID == 0 && lProspectID == 0)
                lProspectID = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ProspectID", "tdProspects", "AddressID=" + lAddressID, 0);

            // Decision table: with a customer there is nothing to create. An offer for a known
            // prospect is kept on the prospect. Otherwise a customer is only created if the shop
            // row exists and CreateNewCustomer is set.
            bool bCreateCustomer = lCustomerID == 0;

            // Example: a guest with a prospect record ordering under an offer type gets an offer
            // for the prospect, not a new customer.
            if (bCreateCustomer && bIsOffer && lProspectID != 0) // bei angeboten und interessenten äquivalent "mit" kunde behandeln
                bCreateCustomer = false;

            // rsShops.EOF is checked first because get_Item on an empty recordset would have no
            // row to read.
            if (bCreateCustomer)
                bCreateCustomer = !rsShops.EOF && rsShops.get_Item("CreateNewCustomer").bValue;

            if (bCreateCustomer)
            {
                // mlCreateCustomer returns 0 on failure, so the customer stays 0 and the checks
                // below report the error. It copies a template customer onto the logged-in
                // address.
                lCustomerID = mlCreateCustomer(oPortalInfo, lProspectID);

                // The new customer ID is also stored in the login info, so later requests in this
                // session know the customer.
                if (lCustomerID > 0)
                    oPortalInfo.oLogInInfo.lCustomerID = lCustomerID;
            }

            // Offers need at least a customer or a prospect; every other order type needs a
            // customer.
            if (bIsOffer)
            {
                if (lProspectID == 0 && lCustomerID == 0)
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Ermitteln des Kundendatensatzes"));
                    return 0;
                }
            }
            else
            {
                if (lCustomerID == 0)
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Ermitteln des Kundendatensatzes"));
                    return 0;
                }
            }

            // The order is only built in memory until glSaveSalesOrder near the end, so the early
            // returns below leave nothing saved.
            SalesOrder oOrder = new SalesOrder();
            oOrder.gbNew(oPortalInfo.oClientInfo);

            // Auftragsart initialisieren
            if (!oOrder.gbInitOrderType(oPortalInfo.oClientInfo, lOrderType))
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Initialisieren der Belegart"));
                return 0;
            }

            // The division is only set when non-zero; otherwise the value from order type
            // initialization stays.
            if (lDivisionNoWS != 0)
                oOrder.oMember.set_Prop("DivisionNr", lDivisionNoWS);

            // wenn kunde-> kunde setzen

            if (lCustomerID != 0)
            {
                // A customer takes precedence; the prospect is only set on the order when there is
                // no customer ID.
                if (!SalesOrderMethods.gbSetCustomer(oPortalInfo.oClientInfo, oOrder, lCustomerID))
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Kunden"));
                    return 0;
                }
            }
            else if (lProspectID != 0)
            {
                // Reached only for offers, because a non-offer without a customer has already
                // returned 0 above.
                if (!SalesOrderMethods.gbSetProspect(oPortalInfo.oClientInfo, oOrder, lProspectID))
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Interessenten"));
                    return 0;
                }
            }

            // wenn kontakt -> kontakt setzen
            if (lContactID != 0)
                SalesOrderMethods.gbSetContact(oPortalInfo.oClientInfo, oOrder, lContactID, false);

            // lieferbedingung speichern

            if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("ShipmentCondition", "")))
                oOrder.oMember.set_Prop("ShipmentCondition", oCart.oMember.get_sProp("ShipmentCondition", ""));


            // Zahlungsbedingung (kommt schon im oCart)
            if (lPaymentCondition != 0)
                SalesOrderMethods.gbSetPayment(oPortalInfo.oClientInfo, oOrder, lPaymentCondition);

            // BankDataID aus dem Shopping Cart übernehmen
            var oBankData = Sys.Data.DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdWPShoppingCartPayment", "ShoppingCartID=" + lShoppingCart, "", "");
            // tdWPShoppingCartPayment holds the payment details entered in the cart; without a row
            // the order keeps the payment data that gbSetPayment produced.
            if (!oBankData.EOF)
            {
                // Credit card data is taken only when the order's payment is a credit card payment
                // and the cart holds a card type in CreditCard.
                if (oOrder.Payments.get_bCreditCard(oPortalInfo.oClientInfo) && Sys.Data.Extensions.bIsNotNullOrEmpty(oBankData.get_Item("CreditCard").sValue))
                {
                    // Year and month are packed into one number as year * 1000 + month, so the
                    // month sits in the last three digits, e.g. month 4 ends in 004.
                    var lCreditCardValidTo = oBankData.get_Item("CreditCardValidToYear").lValue * 1000 + oBankData.get_Item("CreditCardValidToMonth").lValue;
                    oOrder.Payments.gbSetCreditCard(oPortalInfo.oClientInfo,
                        oBankData.get_Item("CreditCard").sValue,
                        oBankData.get_Item("CreditCardNumber").sValue,
                        lCreditCardValidTo,
                        "", // sCurrency
                        oBankData.get_Item("CreditCardHolder").sValue,
                        oBankData.get_Item("CreditCardCheckNumber").sValue
                        );
                }
                else if (oOrder.Payments.get_bBankData(oPortalInfo.oClientInfo)
                    && ((Sys.Data.Extensions.bIsNotNullOrEmpty(oBankData.get_Item("BankAccountNumber").sValue)
                        && Sys.Data.Extensions.bIsNotNullOrEmpty(oBankData.get_Item("Bank").sValue))
                        || Sys.Data.Extensions.bIsNotNullOrEmpty(oBankData.get_Item("BankIBAN").sValue)))
                {
                    // Bankverbindung aus Warenkorb übernehmen und am Kunden speichern

                    int lBankDataID;
                    // Values are trimmed before being compared with tdBankData and inserted, so
                    // stray blanks from the web form do not create a second bank record.
                    var sBankAccountNumber = Sys.Tools.StringFunctions.Trim(oBankData.get_Item("BankAccountNumber").sValue);
                    var sBankAccountOwner = Sys.Tools.StringFunctions.Trim(oBankData.get_Item("BankAccountOwner").sValue);
                    var sBank = Sys.Tools.StringFunctions.Trim(oBankData.get_Item("Bank").sValue);
                    var sBankNumber = Sys.Tools.StringFunctions.Trim(oBankData.get_Item("BankNumber").sValue);
                    var sBankIBAN = Sys.Tools.StringFunctions.Trim(oBankData.get_Item("BankIBAN").sValue);
                    var sBankBIC = Sys.Tools.StringFunctions.Trim(oBankData.get_Item("BankBIC").sValue);
                    // These hold SQL text, not plain values: "NULL" is put verbatim into the
                    // INSERT, while real values are first made into SQL literals by gs2Sql.
                    var sSEPAMandat = "NULL";
                    var sSEPADate = "NULL";
                    var lSEPASequenceType = 0;

                    // A SEPA mandate, date and one-off sequence type are only filled when an IBAN
                    // was given; classic account and bank number data get NULLs and sequence type
                    // 0.
                    if (!string.IsNullOrEmpty(sBankIBAN))
                    {
                        // FormatSEPAMandat is a template with the placeholders $Date$ and
                        // $CustomerNumber$. Example: "WS-$CustomerNumber$" with customer number
                        // 10045 yields WS-10045. Without a template the customer number alone is
                        // the mandate.
                        var sFormatSEPAMandat = rsShops.EOF ? string.Empty : rsShops.get_Item("FormatSEPAMandat").sValue;
                        if (!string.IsNullOrEmpty(sFormatSEPAMandat))
                            sSEPAMandat = Sys.Data.Extensions.gs2Sql(sFormatSEPAMandat.Replace("$Date$", DateTime.Now.ToShortDateString()).Replace("$CustomerNumber$", oOrder.oMember.get_sProp("CustomerNumber", "")));
                        else
                            sSEPAMandat = Sys.Data.Extensions.gs2Sql(oOrder.oMember.get_sProp("CustomerNumber", ""));

                        // The mandate value is capped at 35 characters by cutting off the rest.
                        if (sSEPAMandat.Length > 35)
                            sSEPAMandat = sSEPAMandat.Substring(0, 35);

                        // The SEPA date is the current time, already formatted as an SQL literal
                        // for the INSERT.
                        sSEPADate = Sys.Data.Extensions.gs2Sql(DateTime.Now);
                        lSEPASequenceType = (int)Sys.Data.wfEnumBankDataSEPASequenceType.SEPA_ONE_OFF;
                        sBankIBAN = Sys.Data.Extensions.gs2Sql(sBankIBAN);
                        sBankBIC = Sys.Data.Extensions.gs2Sql(sBankBIC);
                    }
                    else
                    {
                        // Without an IBAN the IBAN and BIC are written as SQL NULL; the lookup
                        // below then falls back to account number plus bank number.
                        sBankIBAN = "NULL";
                        sBankBIC = "NULL";
                    }

                    // prüfen, ob dieses Konto schon beim Kunden in einem anderen Datensatz eingetragen ist

                    if (string.IsNullOrEmpty(sBankIBAN) || sBankIBAN == "NULL")
                        lBankDataID = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "BankDataID", "tdBankData", "BankAccountNumber=" + Sys.Data.DataTools.gsStr2Sql(sBankAccountNumber) +
                            " AND BankNumber=" + Sys.Data.DataTools.gsStr2Sql(sBankNumber), 0);
                    else
                        lBankDataID = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "BankDataID", "tdBankData", "BankIBAN=" + sBankIBAN, 0);

                    // An existing tdBankData row, found by IBAN or by account plus bank number, is
                    // reused. A new row is only inserted when none is found and a customer exists
                    // to own it.
                    if (lBankDataID == 0 && lCustomerID != 0)
                    {
                        // The next record ID is taken from the framework's ID counter for
                        // tdBankData and used directly in the INSERT below.
                        lBankDataID = Sys.Data.RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdBankData");

                        var sSQL = "INSERT INTO tdBankData(BankDataID,CustomerID,Bank,BankNumber,BankAccountNumber,BankAccountOwner,BankIBAN,BankBIC,SEPAMandat, SEPADate, SEPASequenceType) VALUES(" +
                                    lBankDataID.ToString() + ", "
                                    + lCustomerID.ToString() + ", "
                                    + Sys.Data.DataTools.gsStr2Sql(sBank) + ", "
                                    + Sys.Data.DataTools.gsStr2Sql(sBankNumber) + ", "
                                    + Sys.Data.DataTools.gsStr2Sql(sBankAccountNumber) + ", "
                                    + Sys.Data.DataTools.gsStr2Sql(sBankAccountOwner) + ","
                                    + sBankIBAN + ","
                                    + sBankBIC + ","
                                    + sSEPAMandat + ","
                                    + sSEPADate + ","
                                    + lSEPASequenceType;

                        sSQL += ")";

                        // Text values go through gsStr2Sql, while IBAN, BIC, mandate and date are
                        // already SQL literals or NULL from the steps above.
                        Sys.Data.DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL);
                    }

                    // Whatever bank record was chosen is marked with DefaultBank=-1 and
                    // BankCollection=-1.
                    Sys.Data.DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdBankData", "DefaultBank=-1,BankCollection=-1", "BankDataID=" + lBankDataID);

                    // The bank record is linked to the first payment entry of the order only, and
                    // only if the order has one.
                    if (oOrder.Payments.lCount() > 0)
                    {
                        oOrder.Payments.get_oItem(0).oMember.set_Prop("BankDataID", lBankDataID);
                    }
                }
            }



            // Lieferanschrift speichern

            var lDeliveryAddressID = oCart.oMember.get_lProp("DeliveryAddressID", 0);
            // Delivery and payment address IDs come from the cart header; 0 means none was chosen
            // in the cart.
            var lPaymentAddressID = oCart.oMember.get_lProp("PaymentAddressID", 0);

            var sInfo = "";

            var oDV2 = new Sys.Tools.DynamicObject();
            oDV2.set_Prop("PortalInfo", oPortalInfo);
            oDV2.set_Prop("DeliveryAddressID", lDeliveryAddressID);
            oDV2.set_Prop("PaymentAddressID", lPaymentAddressID);

            // The SalesOrderSetDeliveryAddress event can replace both address IDs and can set
            // ForceSetDeliveryAddress or ForceSetPaymentAddress.
            Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "SalesOrderSetDeliveryAddress", "", oDV2, ref sInfo);

            // Both IDs are read back unconditionally, so a handler may also set them to 0, which
            // skips the address steps below.
            lDeliveryAddressID = oDV2.get_lProp("DeliveryAddressID");
            lPaymentAddressID = oDV2.get_lProp("PaymentAddressID");

            var bForceSetDeliveryAddress = oDV2.get_bProp("ForceSetDeliveryAddress", false);
            var bForceSetPaymentAddress = oDV2.get_bProp("ForceSetPaymentAddress", false);
            if (!bForceSetDeliveryAddress && lDeliveryAddressID > 0)
            {
                // Without an explicit force flag, a delivery address that differs from the
                // customer's DefaultShipmentAddress is treated as forced.
                bForceSetDeliveryAddress = lDeliveryAddressID != Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "DefaultShipmentAddress", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
            }

            // The delivery address is applied when it is non-zero and either forced or different
            // from the customer's main address. Example: delivery ID 0 does nothing; delivery
            // equal to the main address and not forced does nothing.
            if ((lDeliveryAddressID != 0) && (bForceSetDeliveryAddress || lAddressID != lDeliveryAddressID))
            {
                // Delivery address equal to the main address is stored as 0 on the order, meaning
                // no separate delivery address.
                if (lDeliveryAddressID == lAddressID)
                {
                    // Lieferanschrift = Rechnungsanschrift (wieder auf 0 zurücksetzen)
                    SalesOrderMethods.gbSetDeliveryAddressID(oPortalInfo.oClientInfo, oOrder, 0);
                }
                else
                {
                    // After setting a separate delivery address, the countries of the main and
                    // delivery addresses are compared to decide whether the taxation must change.
                    SalesOrderMethods.gbSetDeliveryAddressID(oPortalInfo.oClientInfo, oOrder, lDeliveryAddressID);

                    var sSourceCountry = Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Country", "tdAddresses", "AddressID=" + lAddressID.ToString());
                    var sTargetCountry = Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Country", "tdAddresses", "AddressID=" + lDeliveryAddressID.ToString());

                    // Taxation is only recalculated when the delivery country is known and differs
                    // from the main address country. Example: main address in country A, delivery
                    // to country B uses the customer's delivery tax rule for B.
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sTargetCountry) && sSourceCountry != sTargetCountry)
                    {
                        var sTaxKey = "";
                        // glGetCustomerDeliveryTax returns the taxation type and fills sTaxKey by
                        // reference; both are then applied to the whole order.
                        var lTaxitionType = Sys.Main.Tax.glGetCustomerDeliveryTax(oPortalInfo.oClientInfo, lCustomerID, sTargetCountry, ref sTaxKey);

                        SalesOrderMethods.gbChangeTaxation(oPortalInfo.oClientInfo, oOrder, lTaxitionType, sTaxKey);
                    }

                }
            }

            // Same rule as for delivery: a payment address that differs from the customer's
            // DefaultPaymentAddress counts as forced.
            if (!bForceSetPaymentAddress && lPaymentAddressID > 0)
            {
                bForceSetPaymentAddress = lPaymentAddressID != Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "DefaultPaymentAddress", "tdCustomers", "CustomerID=" + lCustomerID.ToString());
            }

            // Rechnungsanschrift speichern
            if ((lPaymentAddressID != 0) && (bForceSetPaymentAddress || lAddressID != lPaymentAddressID))
            {
                // Payment address equal to the main address is reset to 0 on the order, meaning
                // the invoice goes to the main address.
                if (lPaymentAddressID == lAddressID)
                {
                    // Rechnungsanschrift = Rechnungsanschrift (wieder auf 0 zurücksetzen)
                    SalesOrderMethods.gbSetPaymentAddressID(oPortalInfo.oClientInfo, oOrder, 0);
                }
                else
                {
                    // Unlike the delivery address, the payment address is copied field by field
                    // into PA-prefixed order properties instead of being set by ID.
                    var rsPayAdr = Sys.Data.DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo,
                        "Name1,Name2,Street,Street2,Country,PostalCode,City,POBox,POPostalCode,POCity,IsPrivateAddress,AddrTitle,AddrContactTitle", "tdAddresses", "AddressID=" + lPaymentAddressID.ToString(), "", "");
                    if (!rsPayAdr.EOF)
                    {
                        // For private addresses Name1 and Name2 are rebuilt from name, title and
                        // contact title by gGetPrivateAddressLines and written back into the
                        // recordset before copying.
                        if (rsPayAdr.get_Item("IsPrivateAddress").bValue)
                        // speziell behandeln bei IsPrivateAddress
                        {
                            var sName1 = string.Empty;
                            var sName2 = string.Empty;
                            SalesOrderTools.gGetPrivateAddressLines(oPortalInfo.oClientInfo,
                                rsPayAdr.get_Item("Name1").sValue,
                                rsPayAdr.get_Item("Name2").sValue,
                                rsPayAdr.get_Item("AddrTitle").sValue,
                                rsPayAdr.get_Item("AddrContactTitle").sValue,
                                ref sName1,
                                ref sName2);

                            rsPayAdr.get_Item("Name1").Value = sName1;
                            rsPayAdr.get_Item("Name2").Value = sName2;
                        }

                        // Each selected column except IsPrivateAddress, AddrTitle and
                        // AddrContactTitle becomes an order property named PA plus the column,
                        // e.g. City becomes PACity and POBox becomes PAPOBox.
                        foreach (Sys.Data.Field oField in rsPayAdr.Fields)
                        {
                            if (oField.Name == "IsPrivateAddress")
                            {
                                continue;
                            }
                            else if (oField.Name == "AddrContactTitle")
                            {
                                continue;
                            }
                            else if (oField.Name == "AddrTitle")
                            {
                                continue;
                            }
                            else
                            {
                                oOrder.oMember.set_Prop("PA" + oField.Name, Sys.Tools.DataTypeFunctions.gsCStr(oField.Value));
                            }
                        }

                        // When a PO box exists it replaces the street, and PO postal code and PO
                        // city replace the normal ones only when they are filled; this overrides
                        // values copied in the loop above.
                        if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsPayAdr.get_Item("POBox").sValue))
                        {
                            oOrder.oMember.set_Prop("PAStreet", rsPayAdr.get_Item("POBox").sValue);

                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsPayAdr.get_Item("POPostalCode").sValue))
                                oOrder.oMember.set_Prop("PAPostalCode", rsPayAdr.get_Item("POPostalCode").sValue);
                            if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsPayAdr.get_Item("POCity").sValue))
                                oOrder.oMember.set_Prop("PACity", rsPayAdr.get_Item("POCity").sValue);
                        }
                    }
                }
            }

            // positionen speichern

            SalesOrderPos oPosition;

            // One order position is built per cart position in PosID order. Any failure of
            // gbSetProduct or of the variant transfer returns 0 for the whole order, and positions
            // built before are dropped with the unsaved order.
            while (!rsShoppingCartPos.EOF)
            {
                oPosition = new SalesOrderPos();
                // Every cart position starts as a product position; the SalesOrderPosSetProduct
                // event sees the empty position, the order and the cart position recordset before
                // the product is set.
                oPosition.gbNew(oPortalInfo.oClientInfo, PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);

                var oDVAddPos = new Sys.Tools.DynamicObject();
                oDVAddPos.set_Prop("PortalInfo", oPortalInfo);
                oDVAddPos.set_Prop("Order", oOrder);
                oDVAddPos.set_Prop("Pos", oPosition);
                oDVAddPos.set_Prop("RecordsetCartPos", rsShoppingCartPos);

                Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "SalesOrderPosSetProduct", "", oDVAddPos);

                // The product name from the cart position is appended to the message so the
                // customer sees which article failed.
                if (!SalesOrderPosMethods.gbSetProduct(oPortalInfo.oClientInfo, oOrder, oPosition, rsShoppingCartPos.get_Item("ProductID").lValue, true))
                {
                    oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Artikels") +
                        rsShoppingCartPos.get_Item("Name1").sValue);
                    return 0;
                }

                // wenn shop ein Lager bestimmt, dann immer zuweisen, sonst gewähltes lager
                int lWarehouseWS = Sys.Data.DataMethods.glGetDBValueCache(oPortalInfo.oClientInfo, "WarehouseID", "tdWPShops",
                    "ShopID=" + lShopID, 0);
                // A shop warehouse, looked up through the cached value method, always wins;
                // otherwise the warehouse chosen by gbSetProduct stays.
                if (lWarehouseWS > 0) oPosition.oMember.set_Prop("WarehouseID", lWarehouseWS);


                // Einheit setzen
                SalesOrderPosMethods.gbSetProductUnit(oPortalInfo.oClientInfo, oOrder, oPosition, rsShoppingCartPos.get_Item("Unit").sValue);

                // Menge, Preis, Rabatt setzen
                oPosition.oMember.set_Prop("Quantity", rsShoppingCartPos.get_Item("Quantity").cValue);
                // Quantity, price and discount from the cart overwrite what gbSetProduct
                // calculated, so the order keeps the prices shown in the cart.
                oPosition.oMember.set_Prop("Price", rsShoppingCartPos.get_Item("Price").cValue);
                // A non-zero PriceUnit left by gbSetProduct is set to 1 just below; a PriceUnit of
                // 0 is left as it is.
                oPosition.oMember.set_Prop("Discount", rsShoppingCartPos.get_Item("Discount").cValue);

                // Falls von der Produktfunktion Informationen zu Pos gegeben werden
                if (oPosition.oMember.get_cProp("PriceUnit", 0) != 0)
                    oPosition.oMember.set_Prop("PriceUnit", 1);

                // Cart TextInfo is turned into plain text and appended in its own div after any
                // position text set by the product.
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(rsShoppingCartPos.get_Item("TextInfo").sValue))
                {
                    var sPosText = oPosition.oMember.get_sProp("PosText", "");
                    sPosText += "<div>" + Sys.Tools.StringFunctions.gsConvertHTML2Plain(rsShoppingCartPos.get_Item("TextInfo").sValue) + "</div>";
                    oPosition.oMember.set_Prop("PosText", sPosText);
                }

                // CouponNumberID is the coupon redeemed in the cart; it is copied so the order
                // position refers to the same coupon number.
                if (rsShoppingCartPos.get_Item("CouponNumberID").lValue != 0)
                    oPosition.oMember.set_Prop("CouponNumberID", rsShoppingCartPos.get_Item("CouponNumberID").lValue);

                // Informationen aus dem Shoping Cart position übernehmen

                // Eigenschaften
                SalesOrderPosMethods.gbTransferAttributes(oPortalInfo.oClientInfo, oPosition, (int)Sys.wfEntities.WPSHOPPINGCARTPOS, rsShoppingCartPos.get_Item("PosID").lValue, false);

                // Variante
                if (rsShoppingCartPos.get_Item("VariantID").lValue != 0)
                {
                    // seit 2015 sollen die varianten zusätzlich auf der pos gespeichert werden
                    // falls eine variante gewählt wird und der kunde im webshop varianten gewidmet hat.

                    string sInfo5 = "";
                    // AddSalesOrderProductVariant lets a handler supply several variants: it sets
                    // SetOrderPosVariant, VariantInformation and ProductVariantQuantity on this
                    // object.
                    Sys.Tools.DynamicObject oDVAddPosVar = new Sys.Tools.DynamicObject();
                    oDVAddPosVar.set_Prop("SalesOrderPos", oPosition);
                    oDVAddPosVar.set_Prop("ChangeProductVariant", 0);
                    oDVAddPosVar.set_Prop("ShoppingCartID", lShoppingCart);
                    oDVAddPosVar.set_Prop("SetOrderPosVariant", false);

                    Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "AddSalesOrderProductVariant", "", oDVAddPosVar, ref sInfo5);

                    // Text returned by the handler is added to oErrors but does not stop the
                    // order.
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(sInfo5))
                        oPortalInfo.oClientInfo.oErrors.bAdd(sInfo5);

                    // With the handler's variant list the variants are parsed by mbSetVariants,
                    // and the position quantity becomes ProductVariantQuantity (0 if missing).
                    if (oDVAddPosVar.get_bProp("SetOrderPosVariant"))
                    {
                        if (!mbSetVariants(oPortalInfo.oClientInfo, oPosition, oDVAddPosVar.get_sProp("VariantInformation", "")))
                        {
                            oPortalInfo.oClientInfo.oErrors.bAdd("Fehler beim Hinzufügen der Varianteninformationen");
                            return 0;
                        }

                        oPosition.oMember.set_Prop("Quantity", oDVAddPosVar.get_cProp("ProductVariantQuantity", 0));
                    }
                    else
                    {
                        // Default path: one variant with the cart's VariantID and the full
                        // position quantity; a weight is only stored when tdProductVariants gives
                        // one greater than 0.
                        SalesOrderPosVar oVariant = new SalesOrderPosVar();
                        oVariant.oMember.set_Prop("VariantID", rsShoppingCartPos.get_Item("VariantID").lValue);
                        oVariant.oMember.set_Prop("Quantity", oPosition.oMember.get_cProp("Quantity", 0));
                        decimal cVariantWeight = Sys.Data.DataMethods.gcGetDBValue(oPortalInfo.oClientInfo, "VariantWeight", "tdProductVariants",
                                    "VariantID=" + rsShoppingCartPos.get_Item("VariantID").lValue.ToString(), 0);
                        if (cVariantWeight > 0)
                            oVariant.oMember.set_Prop("VariantWeight", cVariantWeight);

                        oPosition.Variants.Add(oVariant);
                    }

                    // Wenn letzte Var Comb, dann Kind-Varianten initialisieren

                    if (oPosition.oMember.get_lProp("CombinationsMark", 0) == 1)
                    {
                        // CombinationsMark 1 makes gInheritCombVariants fill the child variants of
                        // the combination on the position.
                        SalesOrderPosTools.gInheritCombVariants(oPortalInfo.oClientInfo, oPosition);
                    }

                    // The valuation price is refreshed after the variants are in place.
                    SalesOrderPosMethods.gbRefreshProductValuationPrice(oPortalInfo.oClientInfo, oOrder, oPosition);

                }

                // prüfen ob es sich beim Artikel um einen Gutschein handelt
                // und ggfs. eine Nummer zu generieren. Die Nummer wird dann im 
                // Textfeld angegeben. Falls ein eigener Text zu dem Artikel
                // eingegeben wurde, wird dieser der Gutscheinnummer angehängt
                int lCouponID = rsShoppingCartPos.get_Item("SaleCouponID").lValue;
                // SaleCouponID marks a position that sells a coupon; SaleCouponNumberID is the
                // number already issued for it, if any.
                int lCouponNumberID = rsShoppingCartPos.get_Item("SaleCouponNumberID").lValue;

                if (lCouponID > 0)
                {
                    // A new coupon number is only generated when none exists yet, so a repeated
                    // attempt for the same cart reuses the number stored before.
                    if (lCouponNumberID == 0)
                    {
                        lCouponNumberID = TalsaLor.Sales.Coupons.CouponMethods.glCreateNewNumber(oPortalInfo.oClientInfo, lCouponID);

                        string sWhereClause = "PosID=" + rsShoppingCartPos.get_Item("PosID").lValue.ToString();

                        // The number is written back to the cart position at once;
                        // gAfterOrderFinalSave later finds the coupon layout by this
                        // SaleCouponNumberID.
                        Sys.Data.DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCartPos",
                            "SaleCouponNumberID=" + lCouponNumberID, sWhereClause);

                        // The open recordset is updated as well, so its values match the database
                        // for the rest of this iteration.
                        rsShoppingCartPos.get_Item("SaleCouponNumberID").Value = lCouponNumberID;
                    }

                    // The position text starts with the printed coupon number; existing position
                    // text follows after it.
                    var sCouponLayout = Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CouponNumber",
                                                  "tdCouponNumbers", "NumberID=" + lCouponNumberID, "");

                    if (!string.IsNullOrWhiteSpace(oPosition.oMember.get_sProp("PosText", "")))
                        sCouponLayout = "<div>" + sCouponLayout + "</div> " + oPosition.oMember.get_sProp("PosText", "");

                    // CouponNumberIDSales is the marker gAfterOrderFinalSave uses to print the
                    // coupon PDF and attach it to the order.
                    oPosition.oMember.set_Prop("CouponNumberIDSales", lCouponNumberID);
                    oPosition.oMember.set_Prop("PosText", sCouponLayout);

                }


                // AddSalesOrderPos is the last chance for a handler to change the position or drop
                // it by setting SkipOrderPos.
                Sys.Tools.DynamicObject oDVAddOrderPosInfo = new Sys.Tools.DynamicObject();
                oDVAddOrderPosInfo.set_Prop("PortalInfo", oPortalInfo);
                oDVAddOrderPosInfo.set_Prop("Order", oOrder);
                oDVAddOrderPosInfo.set_Prop("Pos", oPosition);
                oDVAddOrderPosInfo.set_Prop("ShoppingCartID", lShoppingCart);
                oDVAddOrderPosInfo.set_Prop("ShoppingCartPosID", rsShoppingCartPos.get_Item("PosID").lValue);
                oDVAddOrderPosInfo.set_Prop("SkipOrderPos", 0);

                string sInfo7 = "";
                Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "AddSalesOrderPos", "", oDVAddOrderPosInfo, ref sInfo7);

                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sInfo7))
                    oPortalInfo.oClientInfo.oErrors.bAdd(sInfo7);

                // A skipped position gets no documents and is not added, but everything done for
                // it before (such as a generated coupon number) remains.
                if (!oDVAddOrderPosInfo.get_bProp("SkipOrderPos", false))
                {
                    // Dokumente als WS zugewiesene Dokumente in den WS und damit in den SO kopieren

                    var rsShopDocumentRefs = Sys.Data.DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "DR.DocumentID ", "tdDocumentReferences DR",
                        "DR.TypeID=50 AND DR.ReferenceID=" + rsShoppingCartPos.get_Item("PosID").lValue);

                    while (!rsShopDocumentRefs.EOF)
                    {
                        // The IDs are collected as a semicolon-terminated list, e.g. documents 12
                        // and 15 give "12;15;". gAfterOrderFinalSave reads this temporary property
                        // after the save.
                        oPosition.oMember.set_Prop("tmpCartPosDocuments", oPosition.oMember.get_sProp("tmpCartPosDocuments", "") + rsShopDocumentRefs[0].lValue.ToString() + ";");

                        rsShopDocumentRefs.MoveNext();
                    }

                    // pos lieferdatum bzw. auftrag liefertermin setzen wenn kopfinfo am shoppingcart ist
                    if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("DeliveryDate", "")))
                        SalesOrderPosMethods.gbSetDeliveryDate(oPortalInfo.oClientInfo, oOrder,
                            oPosition, oCart.oMember.get_dtProp("DeliveryDate"));

                    // The position is only added after all its data is set, so the handler's skip
                    // decision applies to the complete position.
                    oOrder.Positions.bAdd(oPosition);

                }

                rsShoppingCartPos.MoveNext();
            }

            // Versandkosten füllen, wenn Versandkosten vorhanden sind
            if (oCart.oMember.get_cProp("ShipmentCost", 0) != 0)
            {
                // The shipment product belongs to the cart's shipment condition; the
                // SalesOrderSetShipmentProduct event may replace it.
                int lShippingProductID = ShopFunctions.glGetShipmentProduct(oPortalInfo, oCart.oMember.get_sProp("ShipmentCondition", ""));

                string sInfoVersandartikel = "";
                Sys.Tools.DynamicObject oDVVersandartikel = new Sys.Tools.DynamicObject();
                oDVVersandartikel.set_Prop("ProductID", lShippingProductID);
                oDVVersandartikel.set_Prop("PortalInfo", oPortalInfo);
                Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "SalesOrderSetShipmentProduct", "", oDVVersandartikel, ref sInfoVersandartikel);

                lShippingProductID = oDVVersandartikel.get_lProp("ProductID");

                // A product ID of 0 after the event adds no shipment position, and the order is
                // still created.
                if (lShippingProductID != 0)
                {
                    // Failure to add the cost positions fails the whole order; the message is
                    // already in oErrors from mbAddShipmentPaymentPos.
                    if (!mbAddShipmentPaymentPos(oPortalInfo, lShopID, ref oOrder, ref oCart, lShippingProductID, true)) return 0;
                }
            }

            var lShippmentProductID = 0;

            // Zahlungskosten
            if (oCart.oMember.get_cProp("PaymentCost", 0) != 0)
            {
                lShippmentProductID = ShopFunctions.glGetPaymentProduct(oPortalInfo, oCart.oMember.get_lProp("PaymentCondition", 0));
                if (!mbAddShipmentPaymentPos(oPortalInfo, lShopID, ref oOrder, ref oCart, lShippmentProductID, false)) return 0;
            }

            // DescText from the cart goes to a text position, to the order memo or to both,
            // depending on the general property WebportalShop_DescTextType.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("DescText", "")))
            {
                var lDescTextTypeWS = Sys.Main.GeneralProperties.glGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalShop_DescTextType");

                // 0 = als Positionstext, 1 = als Memotext, 2 = beide
                if (lDescTextTypeWS == (int)Sys.Main.PublicEnums.wfEnumDesctTextType.SHOP_DESCTEXT_TYPE_POSTEXT ||
                    lDescTextTypeWS == (int)Sys.Main.PublicEnums.wfEnumDesctTextType.SHOP_DESCTEXT_TYPE_BOTH)
                {
                    // The same oPosition variable is reused; the text position is added after all
                    // product and cost positions.
                    oPosition = new SalesOrderPos();
                    oPosition.gbNew(oPortalInfo.oClientInfo, PublicEnums.wfEnumSalesPosTypes.wfSalesPosText); // Textposition wird als solche gekennzeichnet

                    oPosition.oMember.set_Prop("PosText", oCart.oMember.get_sProp("DescText", ""));

                    oOrder.Positions.bAdd(oPosition);
                }

                // The text is appended to any memo text the order already has, without a
                // separator.
                if (lDescTextTypeWS == (int)Sys.Main.PublicEnums.wfEnumDesctTextType.SHOP_DESCTEXT_TYPE_MEMO ||
                    lDescTextTypeWS == (int)Sys.Main.PublicEnums.wfEnumDesctTextType.SHOP_DESCTEXT_TYPE_BOTH)
                    oOrder.oMember.set_Prop("MemoText", oOrder.oMember.get_sProp("MemoText", "") + oCart.oMember.get_sProp("DescText", ""));
            }

            // evtl. angegebenen ReferenceText übernehmen
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("ReferenceText", "")))
                oOrder.oMember.set_Prop("ReferenceText", oCart.oMember.get_sProp("ReferenceText", ""));

            // evtl. angegebenes ReferenceSign übernehmen
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("ReferenceSign", "")))
                oOrder.oMember.set_Prop("ReferenceSign", oCart.oMember.get_sProp("ReferenceSign", ""));

            // evtl. angegebene Kundenbestellnummer übernehmen
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("ReferenceOrderNumber", "")))
                oOrder.oMember.set_Prop("ReferenceOrderNumber", oCart.oMember.get_sProp("ReferenceOrderNumber", ""));

            // evnt. angegebenen Wunschliefertermin übernehmen
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(oCart.oMember.get_sProp("DeliveryDate", "")))
                oOrder.oMember.set_Prop("DeliveryDate", (object)oCart.oMember.get_sProp("DeliveryDate", ""));

            // Alle Positionen nummerieren
            SalesOrderMethods.gbRenumberPos(oPortalInfo.oClientInfo, oOrder);

            // OrderSource setzen falls für Shop vorhanden
            var sOrderSource = Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "OrderSource", "tdWPShops", sShopWhere);

            // OrderSource comes from the shop row and is only set when the shop has one.
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sOrderSource))
                oOrder.oMember.set_Prop("OrderSource", sOrderSource);

            // falls im Auftrag noch keine Referenz gesetzt wurde, steht evtl. im
            // Shop einer -> einsetzen
            if (Sys.Data.Extensions.bIsNullOrEmpty(oOrder.oMember.get_sProp("ReferenceText", "")))
            {
                var sReferenceText = "";
                try
                {
                    // Any exception from this lookup is swallowed, so the order is saved without
                    // the shop reference text instead of failing.
                    sReferenceText = Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "OrderReferenceText", "tdWPShops", sShopWhere);

                }
                catch { }
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sReferenceText))
                    oOrder.oMember.set_Prop("ReferenceText", sReferenceText);
            }

            // wenn ein eigener auftragsstatus vorhanden ist, soll diese Position genutzt werden - sonst 0 nehmen!

            if (lOrderState != 0)
                oOrder.oMember.set_Prop("ManualOrderState", lOrderState);

            // vor dem Speichern Objekt-Event auslösen, die Orderfelder könnten evtl. über Event gefüllt werden
            Sys.Tools.DynamicObject DV = new Sys.Tools.DynamicObject();
            // The CreateSalesOrder before-event sees the complete unsaved order and may change it
            // or cancel by setting Cancel and CancelMessage.
            DV.set_Prop("PortalInfo", oPortalInfo);
            DV.set_Prop("Order", oOrder);
            DV.set_Prop("ShoppingCartID", lShoppingCart);
            Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "CreateSalesOrder", "", DV);

            // A cancel returns 0 with the handler's message and nothing is saved.
            if (DV.get_bProp("Cancel", false))
            {
                oPortalInfo.oClientInfo.oErrors.bAdd(DV.get_sProp("CancelMessage", ""));
                return 0;
            }

            // ShoppingCartAttribute transferieren
            mbSetShoppingCartAttributes(oPortalInfo.oClientInfo, lShoppingCart, oOrder);

            // speichern
            var lOrderID = SalesOrderMethodsT.glSaveSalesOrder(oPortalInfo.oClientInfo, oOrder, bFinalSave);

            // gAfterOrderFinalSave is called even when the save returned 0; it then only reports
            // the order's Message and raises the after-event.
            if (!bDontFinalizeOrder)
            {
                gAfterOrderFinalSave(oPortalInfo, oOrder, lOrderID, lShoppingCart, lShoppingCartTargetType);
            }

            // The caller gets the save result, so 0 here means the save itself failed.
            return lOrderID;

        }

        /// <summary>
        /// Must run after the order is saved. It moves cart documents to the order, prints sale
        /// coupons, and with a non-zero order ID it closes the cart, switches the session to a new
        /// cart and marks redeemed coupon numbers as used. The after-event CreateSalesOrder is
        /// raised in every case, with OrderID possibly 0.
        /// </summary>
        public static void gAfterOrderFinalSave(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, SalesOrder oOrder, int lOrderID, int lCartID, int lShoppingCartTargetType)
        {
            // Dateiverweise auf den Auftrag umstellen

            var maxPositionsIndex = oOrder.Positions.lCount() - 1;
            // The position count is taken once and reused for the coupon loop below; positions are
            // not added in between.
            for (int i = 0; i <= maxPositionsIndex; i++)
            {
                // tmpCartPosDocuments was filled during order creation from the cart position's
                // documents.
                var sCartDocumentIDs = oOrder.Positions.get_oItem(i).oMember.get_sProp("tmpCartPosDocuments", "");

                if (!string.IsNullOrEmpty(sCartDocumentIDs))
                {
                    // Splitting "12;15;" gives "12", "15" and a last empty piece; pieces that
                    // convert to 0 are skipped below.
                    var arrDocs = sCartDocumentIDs.Split(new[] { ';' });

                    string sAllDocDescs = string.Empty;

                    foreach (string sDoc in arrDocs)
                    {
                        int lDocID = Sys.Tools.DataTypeFunctions.glCInt(sDoc);

                        if (lDocID == 0)
                        {
                            continue;
                        }
                        // Umzuziehede Dokumente: DocR-Eintrag verneuen, Posnummer an DocDesc anfügen 

                        string sDocDesc = oOrder.Positions.get_oItem(i).oMember.get_sProp("PosNumber", "") + "_" + Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DocumentDesc", "tdDocuments", "DocumentID=" + lDocID.ToString());

                        Sys.Data.DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdDocuments", "DocumentDesc=" + Sys.Data.Extensions.gs2Sql(sDocDesc), "DocumentID=" + lDocID.ToString());

                        // Each document gets a new tdDocumentReferences row to the order with
                        // TypeID 8; the existing reference to the cart position is not removed.
                        Sys.Data.DataMethods2.glDBExecute(oPortalInfo.oClientInfo, "INSERT INTO tdDocumentReferences (DocumentID, ReferenceID, TypeID) VALUES (" +
                                lDocID.ToString() + "," + lOrderID.ToString() + ",8)");

                        // The first document starts the list with the translated word "Dokumente";
                        // later ones are appended with a comma.
                        if (string.IsNullOrEmpty(sAllDocDescs))
                        {
                            sAllDocDescs = Sys.Main.Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Dokumente") + ": " + sDocDesc;
                        }
                        else
                        {
                            sAllDocDescs += ", " + sDocDesc;
                        }
                    }

                    // Posdokumente zum Positionstext hinzufügen
                    if (!string.IsNullOrEmpty(sAllDocDescs))
                    {
                        // The position text in the database becomes the existing PosText plus a
                        // div with the list, e.g. "...<DIV>Dokumente: 3_Drawing, 3_Spec</DIV>".
                        sAllDocDescs = oOrder.Positions.get_oItem(i).oMember.get_sProp("PosText", "") + "<DIV>" + sAllDocDescs + "</DIV>";

                        // The update goes straight to tdSalesOrderPos by OrderPosID because the
                        // order is already saved; the in-memory PosText is not changed.
                        Sys.Data.DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdSalesOrderPos", "PosText=" + Sys.Data.Extensions.gs2Sql(sAllDocDescs), "OrderPosID=" + oOrder.Positions.get_oItem(i).oMember.get_lProp("OrderPosID", 0));
                   }
                }
            }

            //== Dokumente, die dem Warenkorb zugeordnet wurden, auch dem Auftrag zuordnen
            // durch doctyp 51 auch gegenseitig austauschbar zu kopierendem bzw. nicht zu kopierendem typ 50

            var rsSOAdditionalTransferDocs = Sys.Data.DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo,
                "DocumentID", "tdDocumentReferences", "ReferenceID=" + lCartID + " AND TypeID=51");

            // Documents referenced to the cart itself with TypeID 51 are also referenced to the
            // order with TypeID 8.
            while (!rsSOAdditionalTransferDocs.EOF)
            {
                Sys.Data.DataMethods2.glDBExecute(oPortalInfo.oClientInfo, "INSERT INTO tdDocumentReferences (DocumentID, ReferenceID, TypeID) VALUES (" +
                        rsSOAdditionalTransferDocs[0].lValue.ToString() + "," + lOrderID.ToString() + ",8)");

                rsSOAdditionalTransferDocs.MoveNext();
            }

            // Gutscheine ausdrucken und den Belegen als Dokument zuordnen

            var sCouponSQLs = "P.PosID, ISNULL(C.WebshopDesc, C.CouponDesc) AS CouponDesc, CL.SmartReportID";
            // The join finds, for a cart position, the coupon description (WebshopDesc before
            // CouponDesc) and the SmartReport of its coupon print layout.
            var sCouponFROMs = "tdWPShoppingCartPos P INNER JOIN tdCoupons C on C.CouponID  = P.SaleCouponID " +
                        " INNER JOIN tdCouponPrintLayouts CL ON CL.LayoutID = P.SaleCouponLayoutID";

            Sys.Data.Recordset rsSCCoupons;
            int lCouponSmartReportID;
            FrontendSystem.AspReports.SmartReport oSREngineCoupon;

            string sTmpFileName = string.Empty;
            int lNewDocumnetRefID;
            string sDocType;
            int lDocTypeID;
            Sys.Tools.DynamicObject DV;


            // Only positions marked with CouponNumberIDSales are printed; the cart position is
            // found by cart ID and SaleCouponNumberID.
            for (int i = 0; i <= maxPositionsIndex; i++)
            {
                // Gutschein gleich wie dokumente behandeln, zur Position referenzieren, als extra dokument dem Auftrag zuordnen
                var lPosCouponID = oOrder.Positions.get_oItem(i).oMember.get_lProp("CouponNumberIDSales", 0);
                if (lPosCouponID == 0) continue;
                // Layout dazu ermitteln, übergeben von der WS-Position
                rsSCCoupons = Sys.Data.DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, sCouponSQLs, sCouponFROMs, "ShoppingCartID=" + lCartID + " AND SaleCouponNumberID=" + lPosCouponID, "");

                // A missing cart position, or a layout without a usable SmartReport, skips that
                // coupon and continues with the next position.
                if (rsSCCoupons.EOF) continue;
                lCouponSmartReportID = rsSCCoupons.get_Item("SmartReportID").lValue;

                // PDF-Dokument für Gutschein erzeugen
                oSREngineCoupon = new FrontendSystem.AspReports.SmartReport();

                // falls kein smartreport zum gutschein vorhanden ist, dann mit den anderen weiter machen
                if (!oSREngineCoupon.bInitReport(oPortalInfo.oClientInfo, lCouponSmartReportID)) continue;

                // The report is run for the cart position ID, passed to every section as
                // txtShoppingCartPosID.
                FrontendSystem.AspReports.SmartReportFunctions.gbSetFixParamForAllSections(oPortalInfo.oClientInfo, oSREngineCoupon, "txtShoppingCartPosID", rsSCCoupons.get_Item("PosID").sValue);
                Sys.Print.PdfDocument.PDFDocument oCouponDocument = oSREngineCoupon.goGetPDF();

                // The PDF bytes are stored first; the returned storage ID is then given to
                // glAddDocument.
                int lStorageID = Sys.Document.DocStorage.glStoreBinary(oPortalInfo.oClientInfo, oCouponDocument.oPDFStream());

                // The file name is the coupon description in the user's language plus ".pdf".
                sTmpFileName = Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, rsSCCoupons.get_Item("CouponDesc").sValue, oPortalInfo.sLanguage) + ".pdf";
                // sDocType immer aus dem Dateinamen ableiten, weil im Gegensatz zu SO und G. wohl PDF für Dokumentenbetrachter AR explizit zugeordnet werden muss
                lDocTypeID = Sys.Document.DocDocumentsT.glGetDocType(oPortalInfo.oClientInfo, string.Empty, sTmpFileName);
                // The document type is derived from the file name, so the ".pdf" suffix decides
                // which type ID and description are used.
                sDocType = Sys.Data.DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "DocumentTypeDescIIS", "tsDocumentTypes", "DocumentTypeID=" + lDocTypeID.ToString());

                // The new document is locked to the cart position and then referenced to the
                // order, so it shows up on both.
                lNewDocumnetRefID = Sys.Document.DocDocumentsT.glAddDocument(oPortalInfo.oClientInfo, 
                    sTmpFileName, 
                    sTmpFileName, 
                    sDocType, 
                    ref lDocTypeID, 
                    (int)Sys.Document.wfEnumLockObjectType.DOCLOCKOBJ_SC_POSITION,
                    rsSCCoupons.get_Item("PosID").lValue,
                    true, lStorageID);

                // Gutschein-Datendokumente mit Order verknüpfen
                Sys.Document.DocDocumentsT.gbAddDocumentRef(oPortalInfo.oClientInfo, lNewDocumnetRefID, lOrderID, (int)Sys.Document.wfEnumLockObjectType.DOCLOCKOBJ_SO);
            }

            //----Warenkorb nach Bestätigung deaktivieren und neuen Warenkorb anmelden

            if (lOrderID != 0)
            {
                // The cart row gets the order ID, the order time and the requested target cart
                // type.
                string sZusatzSQL = "OrderID=" + lOrderID.ToString() + ",OrderDate=" + Sys.Data.DataTools.gsDateTime2Sql(System.DateTime.Now) +
                        ",CartType=" + lShoppingCartTargetType;
                        

                // Only the cart with this ID is updated; its positions stay in place.
                Sys.Data.DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPShoppingCarts",
                    sZusatzSQL, "ShoppingCartID=" + lCartID);

                // nutzerspezifischen Parameter im WS berücksichtigen
                int lAlternativeCartType = FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(oPortalInfo, 
                    "Shop_CurrentShoppingCartType");

                // The portal parameter Shop_CurrentShoppingCartType can choose the cart type for
                // the next cart; 0 falls back to WPSHOPPINGCART_SHOPPING.
                if (lAlternativeCartType == 0)
                    lAlternativeCartType = (int)Sys.wfEnumCartTypes.WPSHOPPINGCART_SHOPPING;

                // Setting cart 0 makes the session start a new cart of that type; the second call
                // files the finished cart under WPSHOPPINGCART_STORED.
                ShoppingCartFunctions.gbSetCurrentShoppingCart(oPortalInfo, 0, lAlternativeCartType);

                // Danach wieder den abgeschlossenen Warenkorb auf den letztgewählten Warenkorbtyp einstellen
                ShoppingCartFunctions.gbSetCurrentShoppingCart(oPortalInfo, lCartID, (int)Sys.wfEnumCartTypes.WPSHOPPINGCART_STORED);

                // zuvor aufgetretene Fehler (wird bei 1. Beleg getriggert) löschen
                oPortalInfo.oClientInfo.oErrors.bClear();

                // Gutscheinnummern des Warenkorbs als verwendet markieren
                Sys.Data.DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdCouponNumbers", "CouponUsed=-1",
                    "NumberID IN (SELECT CouponNumberID FROM tdWPShoppingCartPos WHERE ShoppingCartID = " + lCartID.ToString() + ")");
            }
            else // Fehler auch als Benutzermeldung kenntlich machen, falls vorhanden
            {
                // With no order ID, the order's Message property is passed on to the user's error
                // list.
                oPortalInfo.oClientInfo.oErrors.bAdd(oOrder.oMember.get_sProp("Message", ""));
            }

            // Objekt-Event auslösen
            DV = new Sys.Tools.DynamicObject();
            DV.set_Prop("PortalInfo", oPortalInfo);
            DV.set_Prop("Order", oOrder);
            DV.set_Prop("OrderID", lOrderID);
            DV.set_Prop("ShoppingCartID", lCartID);
            // The after-event runs on success and on failure alike, with OrderID 0 in the failure
            // case.
            Sys.Main.SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "CreateSalesOrder", "", DV);
        }

        /// <summary>
        /// Returns true without doing anything when the shop's OrderArchiveDocuments flag is off.
        /// Otherwise it fills a CreateSalesOrderArchiveDocument and returns the result of creating
        /// the archive document within this call.
        /// </summary>
        public static bool gbCreateSalesOrderArchiveDocumentAsync(Sys.Data.ClientInfo oClientInfo, int lShopID, int lOrderID, int lPrintFormID, int lSmartReportID)
        {
            bool bResult = true;

            // The shop flag is read through the cached value method and converted with gbCBool.
            if (Sys.Tools.DataTypeFunctions.gbCBool(Sys.Data.DataMethods.gsGetDBValueCache(oClientInfo, "OrderArchiveDocuments", "tdWPShops", "ShopID=" + lShopID)))
            {
                var createArchiveDocument = new CreateSalesOrderArchiveDocument() { oClientInfo = oClientInfo, lOrderID = lOrderID, lPrintFormID = lPrintFormID, lSmartReportID = lSmartReportID };
                bResult = createArchiveDocument.mCreateSalesOrderArchiveDocument();
            }

            return bResult;
        }

        #region private methods
        /// <summary>
        /// Adds the shipment (bShipment true) or payment cost positions to the order, reading the
        /// amounts from the cart. The shop's taxation type picks the layout: 0 gives one position
        /// mapped to the cart's main tax key, 2 gives one position with the given product, and 1
        /// gives one position per tax key of the cart, with the amount split by each key's share.
        /// Any other type returns false without a message; a failed gbSetProduct returns false with
        /// one.
        /// </summary>
        private static bool mbAddShipmentPaymentPos(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, int lShopID, ref SalesOrder oOrder, ref ShoppingCart oCart, int lShippmentPaymentProductID, bool bShipment)
        {
            // 0 = 1 pos, 1 = gleichmäßig nach MWST, 2 = auf im Warenkorb befindlichen Artikelpositionen verteilt

            int lShippmentPaymentProductIDTemp = lShippmentPaymentProductID;
            int lShipmentTaxitionType;

            // Shipment and payment have separate settings in tdWPShops: ShipmentTaxitionType and
            // PaymentTaxitionType.
            if (bShipment)
                lShipmentTaxitionType = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ShipmentTaxitionType", "tdWPShops", "ShopID=" + lShopID, 0);
            else
                lShipmentTaxitionType = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "PaymentTaxitionType", "tdWPShops", "ShopID=" + lShopID, 0);

            SalesOrderPos oPosition = null;

            if (lShipmentTaxitionType == 0 || lShipmentTaxitionType == 2)
            {

                oPosition = new SalesOrderPos();
                // For type 0 the product may be swapped for a TargetProductID from
                // tdWPPerquisiteProducts matching the main tax key; without a match the original
                // product is kept.
                oPosition.gbNew(oPortalInfo.oClientInfo, PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);

                // Taxitiontype beachten: im besonderen bei Export in nicht VSt-Basis-Länder muss
                // Versandart in Auftrag speziell zugeordnet werden - hier ohne Forcierung des TaxKey wird der "Haupt"-TaxKey verwendet,
                // also denjenigen der im Warenkorb am höchsten in der Rechnung beträgt
                if (lShipmentTaxitionType == 0)
                    lShippmentPaymentProductIDTemp = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "TargetProductID", "tdWPPerquisiteProducts",
                        "OriginProductID=" + lShippmentPaymentProductIDTemp + " AND TaxKey= " + oCart.glGetMainTaxKey(oPortalInfo), lShippmentPaymentProductIDTemp);

                // Mit gesplitteter/zugeordneter Versandart ist evtl. Taxitiontype umzustellen; nachdem pos gesetzt wird, ggfs. TaxitionType aktualieren
                if (!SalesOrderPosMethods.gbSetProduct(oPortalInfo.oClientInfo, oOrder, oPosition, lShippmentPaymentProductIDTemp, true))
                {
                    if (bShipment)
                        oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Versandartikels"));
                    else
                        oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Zahlungsartikels"));

                    return false;
                }

                // Cost positions always have quantity 1, the cart amount as price and no discount.
                oPosition.oMember.set_Prop("Quantity", 1);

                if (bShipment)
                    oPosition.oMember.set_Prop("Price", oCart.oMember.get_cProp("ShipmentCost", 0));
                else
                    oPosition.oMember.set_Prop("Price", oCart.oMember.get_cProp("PaymentCost", 0));

                oPosition.oMember.set_Prop("Discount", 0);

                // Shipment always sets ValuationPrice from ShipmentValue; payment only does so
                // when PaymentValue is non-zero.
                if (bShipment)
                    oPosition.oMember.set_Prop("ValuationPrice", oCart.oMember.get_cProp("ShipmentValue", 0));
                else
                {
                    if (oCart.oMember.get_cProp("PaymentValue", 0) != 0)
                        oPosition.oMember.set_Prop("ValuationPrice", oCart.oMember.get_cProp("PaymentValue", 0));
                }

                // Only type 0 forces the main tax key; type 2 keeps the tax key that gbSetProduct
                // chose.
                if (lShipmentTaxitionType == 0)
                    oPosition.oMember.set_Prop("TaxKey", oCart.glGetMainTaxKey(oPortalInfo));

                // Only shipment positions get the package cost flag; payment positions do not.
                if (bShipment)
                    oPosition.oMember.set_Prop("PositionFlags", PublicEnums.wfEnumSalesPosFlags.wfSPFPackageCosts);

                oOrder.Positions.bAdd(oPosition);

            }
            else if (lShipmentTaxitionType == 1)
            {
                // JETZT 2 POSITIONEN MIT GESETZTER VERSANDART

                bool bPriceType = oOrder.oMember.get_bProp("PriceType");
                // Preisanteile der Versandart ggfs. anpassen, weil PriceType unterschiedlich handhabt wird (BRUTTO kommt noch MWST dazu)
                decimal cVersand = oCart.oMember.get_cProp("ShipmentCost", 0);
                // PriceType true means gross prices: the cart sums then subtract TaxAmount so
                // shares are computed on net amounts.
                decimal cZahlung = oCart.oMember.get_cProp("PaymentCost", 0);
                decimal cAbVersand = oCart.oMember.get_cProp("ShipmentValue", 0);
                decimal cAbZahlung = oCart.oMember.get_cProp("PaymentValue", 0);

                decimal cFactor;
                decimal cRealVersand = cVersand;
                decimal cRealZahlung = cZahlung;

                string sPriceSumSQL;
                if (bPriceType)
                    sPriceSumSQL = "SUM(PriceS) - SUM(TaxAmount)";
                else
                    sPriceSumSQL = "SUM(PriceS)";

                // Grouping and ordering by TaxKey gives one row per tax key with its net sum in
                // field 0 and the key in field 1.
                string sGroupBy = "TaxKey";

                // Einen speziellen Versand oder Zahlungsartikel für bestimmte Taxkeys können nicht im letzten SQL-Teil berücksichtigt werden,
                // da die Informationen des aktuellen Warenkorbs benötigt werden, d.h. ohne SQL ins INCI einzulesen (GetTargetProductFromOriginProduct...)
                Sys.Data.Recordset rsCartGrouped = Sys.Data.DataMethods.grsGetDBRecordset(
                    oPortalInfo.oClientInfo,
                    sPriceSumSQL + ",TaxKey",
                    "tdWPShoppingCartPos", "ShoppingCartID=" + oCart.oMember.get_lProp("ShoppingCartID", 0) + " AND NoOrderPos=0",
                    sGroupBy, sGroupBy);

                // cTotal is the net sum of all order-relevant cart positions and is the base for
                // each group's share.
                decimal cTotal = Sys.Data.DataMethods.gcGetDBValue(oPortalInfo.oClientInfo,
                    sPriceSumSQL,
                    "tdWPShoppingCartPos", "ShoppingCartID=" + oCart.oMember.get_lProp("ShoppingCartID", 0) + " AND NoOrderPos=0");

                decimal cTtlInclVAT = 0;

                decimal dec5 = 0;

                // For gross prices the cost is first made net: the weighted average of (100 +
                // rate) over all groups is computed, and the cost is divided by it. Example:
                // shares 75 and 25 with rates 19 and 7 give 119*0.75 + 107*0.25 = 116, so a cost
                // of 11.60 becomes 10.00 net.
                if (bPriceType)
                {
                    if (!rsCartGrouped.EOF)
                    {
                        while (!rsCartGrouped.EOF)
                        {
                            // cFactor is the group's share in percent. Example: cTotal 200 and a
                            // group sum of 150 give 75. With cTotal 0 every group gets an equal
                            // share, e.g. 4 groups give 25 each.
                            if (cTotal == 0)
                                cFactor = 100m / rsCartGrouped.RecordCount;
                            else
                                cFactor = 100 / cTotal * rsCartGrouped.get_Item(0).cValue;

                            // gcGetTaxRate2 is used as a percentage here, so the sum ends near 100
                            // plus the average rate.
                            cTtlInclVAT += (100 + Sys.Main.Tax.gcGetTaxRate2(oPortalInfo.oClientInfo, rsCartGrouped.get_Item(1).lValue)) * cFactor / 100;
                            rsCartGrouped.MoveNext();
                        }

                        // The second loop walks the same recordset, so it has to start from the
                        // first row again; without this it would add no positions.
                        rsCartGrouped.MoveFirst();

                        if (bShipment)
                            cRealVersand = cVersand / cTtlInclVAT * 100;
                        else
                            cRealZahlung = cZahlung / cTtlInclVAT * 100;
                    }
                }

                // One cost position per tax key group; for net prices this is the first pass over
                // the recordset.
                while (!rsCartGrouped.EOF)
                {
                    if (cTotal == 0)
                        cFactor = 100m / rsCartGrouped.RecordCount;
                    else
                        cFactor = 100 / cTotal * rsCartGrouped.get_Item(0).cValue;

                    oPosition = new SalesOrderPos();
                    oPosition.gbNew(oPortalInfo.oClientInfo, PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);

                    // Each group may use its own TargetProductID for that tax key, falling back to
                    // the original product ID.
                    lShippmentPaymentProductIDTemp = Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "TargetProductID", "tdWPPerquisiteProducts",
                        "OriginProductID=" + lShippmentPaymentProductID + " AND TaxKey= " + rsCartGrouped.get_Item(1).lValue, lShippmentPaymentProductID);

                    // Mit gesplitteter/zugeordneter Versandart ist evtl. Taxitiontype umzustellen; nachdem pos gesetzt wird, ggfs. TaxitionType aktualieren
                    if (!SalesOrderPosMethods.gbSetProduct(oPortalInfo.oClientInfo, oOrder, oPosition, lShippmentPaymentProductIDTemp, true))
                    {
                        if (bShipment)
                            oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Versandartikels"));
                        else
                            oPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Fehler beim Setzen des Zahlungsartikels"));

                        return false;
                    }

                    oPosition.oMember.set_Prop("Quantity", 1);
                    if (bShipment)
                    {
                        // Net example: cost 8.00 and shares 75 and 25 give 6.00 and 2.00. For
                        // gross prices the group's tax value from gcGetTaxValue2 is added back
                        // before rounding to two places.
                        dec5 = cRealVersand / 100 * cFactor;
                        if (bPriceType) dec5 += Sys.Main.Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, rsCartGrouped.get_Item(1).lValue, dec5, true);

                        dec5 = Sys.Tools.DataTypeFunctions.gcRound(dec5, 2, Sys.Tools.DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                        oPosition.oMember.set_Prop("Price", dec5);
                    }
                    else
                    {
                        dec5 = cRealZahlung / 100 * cFactor;

                        if (bPriceType) dec5 += Sys.Main.Tax.gcGetTaxValue2(oPortalInfo.oClientInfo, rsCartGrouped.get_Item(1).lValue, dec5, true);

                        dec5 = Sys.Tools.DataTypeFunctions.gcRound(dec5, 2, Sys.Tools.DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                        oPosition.oMember.set_Prop("Price", dec5);
                    }
                    oPosition.oMember.set_Prop("Discount", 0);


                    // The valuation amount is split with the same share and rounded, without a tax
                    // step.
                    if (bShipment)
                        oPosition.oMember.set_Prop("ValuationPrice", Sys.Tools.DataTypeFunctions.gcRound(cAbVersand / 100 * cFactor, 2, Sys.Tools.DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));
                    else if (oCart.oMember.get_cProp("PaymentValue", 0) != 0)
                        oPosition.oMember.set_Prop("ValuationPrice", Sys.Tools.DataTypeFunctions.gcRound(cAbZahlung / 100 * cFactor, 2, Sys.Tools.DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial));

                    // The position's tax key is set to the group's key, whatever gbSetProduct
                    // chose.
                    oPosition.oMember.set_Prop("TaxKey", rsCartGrouped.get_Item(1).lValue);

                    if (bShipment)
                        oPosition.oMember.set_Prop("PositionFlags", PublicEnums.wfEnumSalesPosFlags.wfSPFPackageCosts);

                    oOrder.Positions.bAdd(oPosition);

                    rsCartGrouped.MoveNext();
                }
            }
            else
                return false;

            // Reached after all positions of the chosen layout were added.
            return true;
        }

        /// <summary>
        /// Creates a customer without a prospect, so no representative is copied.
        /// </summary>
        private static int mlCreateCustomer(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo)
        {
            return mlCreateCustomer(oPortalInfo, 0);
        }

        /// <summary>
        /// Creates a customer by copying the template customer's row, giving it a new ID and number
        /// and the logged-in address. Returns the new customer ID, or 0 when there is no template
        /// customer, no login address or the template row cannot be read.
        /// </summary>
        private static int mlCreateCustomer(FrontendApp.WebPortal.Base.PortalInfo oPortalInfo, int lProspectID)
        {
            Sys.Data.ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            int lCustomerID;
            int lAddressID = oPortalInfo.oLogInInfo.lAddressID;

            // The template customer is chosen for the logged-in address; 0 means none applies.
            int lTemplateCustomer = ProductFunctions.glGetTemplateCustomer(oPortalInfo, false, lAddressID);

            if (lTemplateCustomer == 0)
                return 0;

            if (lAddressID == 0)
                return 0;

            // The template row is read in full and changed in memory; gsGetInsertStmt then builds
            // an INSERT from it into tdCustomers.
            Sys.Data.Recordset rsCustomer = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID = " + lTemplateCustomer, "", "");

            if (rsCustomer.EOF)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Vorlagekunde nicht ermittelbar"));
                return 0;
            }


            // The new ID comes from the framework's counter before the INSERT, so it is known for
            // the updates that follow.
            lCustomerID = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");

            string sSQL;
            var sCustomerNumber = Sys.Main.BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Customers");

            // Without a number format the translated word "Neu" becomes the customer number;
            // mbCheckCustomerNumberExists then skips its uniqueness check.
            if (Sys.Data.Extensions.bIsNullOrEmpty(sCustomerNumber))
                sCustomerNumber = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Neu");

            // Only the address, ID, number and ERP ID differ from the template; every other column
            // is copied as is.
            rsCustomer.get_Fields("AddressID").Value = lAddressID;
            rsCustomer.get_Fields("CustomerID").Value = lCustomerID;
            rsCustomer.get_Fields("CustomerNumber").Value = sCustomerNumber;
            rsCustomer.get_Fields("CustomerERPID").Value = System.DBNull.Value;

            // The INSERT carries the template's own audit and status values, which the following
            // update overwrites.
            sSQL = Sys.Data.DataTools.gsGetInsertStmt(rsCustomer, "tdCustomers");

            Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

            // Creation data is set to now and the current user; change data, payment behavior,
            // last reminder and last activity are cleared.
            string sFilterStatement = " CreationDate=" + Sys.Data.DataTools.gsDateTime2Sql(System.DateTime.Now) + ", " +
                        "CreationUser=" + Sys.Data.DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) +
                        ", ChangeDate=NULL, ChangeUser=NULL, PaymentBehavior=NULL, LastReminderDate=NULL, LastActivity=NULL";

            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", sFilterStatement, "CustomerID=" + lCustomerID);

            // A prospect's representative is copied to the new customer when it is greater than 0.
            if (lProspectID > 0)
            {
                int lRepresentative = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "Representative",
                                   "tdProspects", "ProspectID=" + lProspectID);

                if (lRepresentative > 0)
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "Representative=" + lRepresentative, "CustomerID=" + lCustomerID);
            }

            // Kundennummer muss eindeutig sein

            mbCheckCustomerNumberExists(oClientInfo, lCustomerID, sCustomerNumber);

            // The customer ID is returned whatever the uniqueness check reports.
            return lCustomerID;
        }

        /// <summary>
        /// Makes sure no other customer has sNumber; on a clash it asks the number format for a new
        /// number, writes it and checks again. The calls with lTryCount 0 to 5 each check once, so
        /// at most six new numbers are tried before it returns false. It also returns false for the
        /// placeholder "Neu" and when no new number can be formatted.
        /// </summary>
        private static bool mbCheckCustomerNumberExists(Sys.Data.ClientInfo oClientInfo, int lCustomerID, string sCustomerNumber, int lTryCount = 0)
        {

            if (lTryCount > 5) return false;

            // Wurde in der Vorlagekunden-Kundennummern-Loop eine TMP-Nummer vergeben, dann nicht weiter überprüfen

            if (sCustomerNumber == Sys.Main.Dictionary.gsTranslate(oClientInfo, "Neu")) return false;

            // Only other customers count; the row of lCustomerID itself is excluded.
            if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "CustomerNumber=" + Sys.Data.Extensions.gs2Sql(sCustomerNumber) + " AND CustomerID <> " + lCustomerID))
            {

                var sBaseNumberCustomer = Sys.Main.BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Customers");

                if (!string.IsNullOrEmpty(sBaseNumberCustomer))
                {
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "CustomerNumber=" + Sys.Data.Extensions.gs2Sql(sBaseNumberCustomer), "CustomerID=" + lCustomerID);
                    // The new number is checked again through recursion with the count raised by
                    // one.
                    return mbCheckCustomerNumberExists(oClientInfo, lCustomerID, sBaseNumberCustomer, lTryCount + 1);
                }
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Adds variants to oPos from the text format "id$,$quantity$;$id$,$quantity", e.g.
        /// "7$,$2$;$9$,$1" gives variant 7 with quantity 2 and variant 9 with quantity 1. Empty
        /// text adds nothing and returns true; any exception is logged and returns false, which
        /// makes glCreateSalesOrder fail.
        /// </summary>
        private static bool mbSetVariants(Sys.Data.ClientInfo oClientInfo,
                        SalesOrderPos oPos,
                        string sVariants)
        {
            try
            {
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sVariants))
                {
                    string[] sVarList;
                    string[] sVarValues;
                    SalesOrderPosVar oVariant;

                    sVarList = Sys.Tools.StringFunctions.Split(sVariants, "$;$");  // var1Id$,$var1Quant $;$var2Id$,$var2Quant usw

                    int lLoop;

                    // UBound gives the last index, so the loop runs over every entry including the
                    // last.
                    var ToVar2 = Sys.Tools.BasicFunctions.UBound(sVarList);
                    for (lLoop = 0; lLoop <= ToVar2; lLoop++)
                    {

                        sVarValues = Sys.Tools.StringFunctions.Split(sVarList[lLoop], "$,$");

                        // Entries whose ID converts to 0 are skipped.
                        if (Sys.Tools.DataTypeFunctions.glCInt(sVarValues[0]) != 0)
                        {
                            oVariant = new SalesOrderPosVar();
                            // ID and quantity are stored as the strings taken from the text.
                            oVariant.oMember.set_Prop("VariantID", sVarValues[0]);
                            oVariant.oMember.set_Prop("Quantity", sVarValues[1]);

                            oPos.Variants.Add(oVariant);
                            oVariant = null;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The log text names the method and appends the exception message.
                oClientInfo.LogSysEvent("unbekannter Fehler msSetVariants" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies cart attribute values (entity WPSHOPPINGCART2 with RecordID = cart ID) to the
        /// order as Attribute_ properties, but only for attributes defined for TSORDER in
        /// tdAttributeTargets. Returns true in every case, also when the cart has no attribute row.
        /// </summary>
        private static bool mbSetShoppingCartAttributes(Sys.Data.ClientInfo oClientInfo, int lShoppingCartID, SalesOrder oSalesOrder)
        {
            // ACHTUNG: nach msTransferAttributes aufrufen

            var rsSourceAttributes = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues",
                "EntityID=" + (int)Sys.wfEntities.WPSHOPPINGCART2 + " AND RecordID=" + lShoppingCartID);

            if (!rsSourceAttributes.EOF)
            {
                // Columns of the first matching attribute row are taken as attributes; only
                // columns with the prefix attr_ are used.
                foreach (Sys.Data.Field oField in rsSourceAttributes.Fields)
                {
                    // The name is lowercased first, so "Attr_Color" and "attr_color" both match
                    // the prefix and end up as "color".
                    string sAttrName = oField.Name.ToString().ToLower();

                    if (Sys.Tools.StringFunctions.Left(sAttrName, 5) == "attr_")
                    {
                        // Mid is 1-based here: starting at character 6 drops the five-character
                        // prefix "attr_".
                        sAttrName = Sys.Tools.StringFunctions.Mid(sAttrName, 6);

                        // Example: column Attr_Color becomes order property Attribute_color only
                        // if tdAttributeTargets has AttributeName "color" for the order entity.
                        if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributeTargets",
                                    "AttributeName=" + Sys.Data.DataTools.gsStr2Sql(sAttrName) + " AND AttributeEntity=" + (int)Sys.wfEntities.TSORDER))
                            oSalesOrder.oMember.set_Prop("Attribute_" + sAttrName, oField.Value);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Carries the client context and the IDs for one archive document call;
        /// gbCreateSalesOrderArchiveDocumentAsync fills it and calls
        /// mCreateSalesOrderArchiveDocument once.
        /// </summary>
        private sealed class CreateSalesOrderArchiveDocument
        {
            public Sys.Data.ClientInfo oClientInfo { get; set; }
            public int lOrderID { get; set; }
            public int lPrintFormID { get; set; }
            public int lSmartReportID { get; set; }

            /// <summary>
            /// Passes "Sales" as the document area and null for the fourth argument, together with
            /// the stored order, print form and SmartReport IDs, and returns the print function's
            /// result.
            /// </summary>
            public bool mCreateSalesOrderArchiveDocument()
            {
                return FrontendApp.Print.ToolFunctions.gbCreateOrderArchiveDocument(oClientInfo, "Sales", lOrderID, null, lPrintFormID, lSmartReportID);
            }
        }
        #endregion
    }
}
