/*
 * Renders the shop's payment-condition choice as a self-submitting radio list with optional
 * bank-account inputs, and stores the customer's choice. bDraw queries payment conditions with
 * their language descriptions and collection-type flags, then narrows them to shop-specific rows
 * and to the allowed list. It marks the cart's current condition as checked. mDrawInput writes one
 * labelled bank field per enabled property, prefilled from posted values, the saved cart payment
 * row or customer bank data. bExecuteCmd validates the posted bank fields, caches them in the
 * session for redisplay, saves the bank data and sets the condition, flagging validation errors
 * through the PaymentConditionError_<elementID> parameter that bDraw reads.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Base.Enums;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.TalsaLor.Accounting.PaymentSEPA;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class SelectPaymentCondition : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {

            if (!bReadProps()) return false;
            else
            {
                string sName;
                string sDesc;
                string sWPFormatName;
                string sWPFormatDesc;
                string sWPFormatCheckbox;
                string sWPFormatContainer;
                string sWPFormatInput;
                string sWPFormatInputLabel;
                decimal dPaymentCost = 0;
                string sCurrUnit = string.Empty;
                ShoppingCart oShoppingCart = null;
                int lActivePaymentConditionID;
                int lPaymentCondition;
                bool bShowIBAN;
                bool bShowBIC;
                bool bShowBankName;
                bool bShowBankAccountOwner;
                bool bDisplayPrice;
                // True only after bExecuteCmd flagged a validation error for this element by
                // setting PaymentConditionError_<elementID> to -1; a successful validation resets
                // it to empty.
                bool bLoadFromPriceGroupShop = Toolfunctions.glGetWebPortalParam(moPortalInfo, "PaymentConditionError_" + lElementID.ToString()) == -1;

                string sSubmitButtonName = "";
                bool bPressButton = false;

                
                // Eigenschaften holen
                DynamicObject oProps = this.oProps;

                // Banddaten IBAN usw das Aktive oder auch die Felder
                bShowIBAN = oProps.get_bProp("IBAN", false);
                bShowBIC = oProps.get_bProp("BIC", false);
                bShowBankName = oProps.get_bProp("BankName", false);
                bShowBankAccountOwner = oProps.get_bProp("BankAccountOwner", false);
                bDisplayPrice = oProps.get_bProp("ShowPrice", false);

             
				// Den Continue Button verstecken

                sSubmitButtonName = oProps.get_sProp("ContinueButtonName", "");
                // A configured ContinueButtonName switches to continue-button mode: bank inputs
                // submit on change, a bank-account condition stays checked without saved data, and
                // the condition is still stored after a validation error.
                bPressButton = !string.IsNullOrEmpty(sSubmitButtonName);



                // Each class pair follows the same rule: the WPFormat...Ext property first, then
                // the Class... property when that is empty; an empty result omits the class
                // attribute.
                sWPFormatName = oProps.get_sProp("WPFormatNameExt", "");
                if (string.IsNullOrEmpty(sWPFormatName)) sWPFormatName = oProps.get_sProp("ClassName", "");
                sWPFormatDesc = oProps.get_sProp("WPFormatDescExt", "");
                if (string.IsNullOrEmpty(sWPFormatDesc)) sWPFormatDesc = oProps.get_sProp("ClassDesc", "");
                sWPFormatCheckbox = oProps.get_sProp("WPFormatCheckboxExt", "");
                if (string.IsNullOrEmpty(sWPFormatCheckbox)) sWPFormatCheckbox = oProps.get_sProp("ClassCheckbox", "");
                sWPFormatContainer = oProps.get_sProp("WPFormatContainerExt", "");
                if (string.IsNullOrEmpty(sWPFormatContainer)) sWPFormatContainer = oProps.get_sProp("ClassContainer", "");
                sWPFormatInput = oProps.get_sProp("WPFormatInputExt", "");
                if (string.IsNullOrEmpty(sWPFormatInput)) sWPFormatInput = oProps.get_sProp("ClassInput", "");
                sWPFormatInputLabel = oProps.get_sProp("WPFormatInputLabelExt", "");
                if (string.IsNullOrEmpty(sWPFormatInputLabel)) sWPFormatInputLabel = oProps.get_sProp("ClassInputLabel", "");

                int lShoppingCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo);
                int lShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);

                // Prices are only shown when a current cart ID exists; a cart whose load fails is
                // still kept, which leaves the currency unit empty.
                if (bDisplayPrice)
                {
                    if (lShoppingCartID > 0)
                    {
                        oShoppingCart = new ShoppingCart();
                        if (oShoppingCart.bLoad(moPortalInfo, lShoppingCartID))
                            sCurrUnit = ShoppingCartFunctions.gsGetCurrUnit(moPortalInfo);
                    }
                    if (oShoppingCart == null)
                        bDisplayPrice = false;
                }

                // Column order matters, because the loop reads by index: rs[0] ConditionID, rs[1]
                // ConditionDesc, rs[2] ShortDesc, rs[3] LongDesc, rs[4] PaymentSystem and rs[5]
                // HasBankAccount.
                string sFieldList = "P.ConditionID,P.ConditionDesc,D.ShortDesc,D.LongDesc,CT.PaymentSystem,CT.HasBankAccount";
                string sTableList = "tdPaymentConditions P "
                    + " LEFT JOIN tdPaymentConditionDesc D ON D.ConditionID=P.ConditionID AND D.LanguageID=" + moPortalInfo.sLanguage.gs2Sql()
                    + " LEFT JOIN tdCollectionTypes CT ON CT.CollectionTypeID=P.CollectionType ";

                string sOrder = "P.ConditionDesc";

                // find out if there are shop-specific payment-conditions. These would be saved in the table tdWPShopPaymentConditions
                if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "*", "tdWPShopPaymentConditions", "ShopID=" + lShopID.ToString(), wfEnumDataSources.wfDataSourceClient))
                {
                    // Once any row exists for this shop, the inner join limits the list to that
                    // shop's conditions and their SortIndex replaces the description order;
                    // without such rows, every condition is listed.
                    sTableList += " INNER JOIN tdWPShopPaymentConditions ShopC ON ShopC.ConditionID=P.ConditionID AND ShopID=" + lShopID; 
                    sOrder = "ShopC.SortIndex";
                }

                FastRecordset rs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, sFieldList, sTableList, "", "", sOrder, wfEnumDataSources.wfDataSourceClient);

                string sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID);

                osHTML.bAppend("<div id=\"" + this.sElementName + "\"");
                // Hier ggf weitere Attribute:
                osHTML.bAppend(">");

                // The allowed conditions act as a second filter inside the loop; when this list is
                // empty, no condition is skipped.
                Recordset oPaymentConditionRecordset = ShopFunctions.grsGetAllowedPaymentConditions(moPortalInfo);
                List<DynamicObject> paymentConditions = oPaymentConditionRecordset.goDynObjectList();
                lActivePaymentConditionID = 0;
                int lCartIDCheck = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo, 1); // find a shopping cart waiting for input

                // workaround - activate the first payment condition without bank account if the cart holds one that is not allowed
                if (lCartIDCheck > 0 && DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdWPShoppingCarts", "ShoppingCartID=" + lCartIDCheck.ToString() + " AND CartType =1", wfEnumDataSources.wfDataSourceClient))
                {
                    // The active condition is read for the cart returned without the type
                    // argument, not for lCartIDCheck; without a type-1 cart it stays 0, and no
                    // radio is checked.
                    lActivePaymentConditionID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo,
                        "PaymentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo).ToString(), 0, wfEnumDataSources.wfDataSourceClient);
                    // If the stored condition is not in the allowed list, the first allowed
                    // condition without a bank account is saved for the cart, and a reload script
                    // is emitted so the page redraws with it; if no such condition exists, the
                    // stored ID is kept.
                    if (paymentConditions.Count > 0 && !paymentConditions.Exists(x => x.get_lProp("ConditionID", 0) == lActivePaymentConditionID)) 
                    {
                        if (paymentConditions.Exists(x => !x.get_bProp("HasBankAccount", false)))
                        {
                            lActivePaymentConditionID = paymentConditions.Find(x => !x.get_bProp("HasBankAccount", false)).get_lProp("ConditionID", 0);
                            ShopFunctions.gbSetPaymentCondition(moPortalInfo, lActivePaymentConditionID);
                            osHTML.bAppend("<script>window.location.reload();</script>");
                        }
                    }
                     
                } 

                // Each radio submits the form on change, and the hidden txtWebPortalCmd appended
                // after the loop routes the post to bExecuteCmd.
                osHTML.bAppend("<form method=\"post\" action=\"" + sLink + "\">");
                // Zahlungsarten durchlaufen
                while (!rs.EOF)
                {
                    lPaymentCondition = rs[0].lValue;
                    // Skips any condition that is outside a non-empty allowed list.
                    if (paymentConditions.Count > 0 && !paymentConditions.Exists(x => x.get_lProp("ConditionID", 0) == lPaymentCondition))
                    {
                        rs.MoveNext();
                        continue;
                    }

                    // ShortDesc from the language description is the display name, with the base
                    // ConditionDesc as fallback when it is empty.
                    sName = rs[2].sValue;
                    if (string.IsNullOrEmpty(sName)) sName = rs[1].sValue;
                    sDesc = rs[3].sValue;

                    osHTML.bAppend("<div ");
                    if (!string.IsNullOrEmpty(sWPFormatContainer))
                        osHTML.bAppend(" class=\"" + sWPFormatContainer + "\" ");
                    osHTML.bAppend(">");

                    osHTML.bAppend("<label>");
                    osHTML.bAppend("<input onChange=\"this.form.submit();\" type=\"radio\" name=\"PaymentConditionID\" value=\"" + lPaymentCondition.ToString() + "\" ");

                    // Only the cart's stored condition can be drawn as checked.
                    if (lActivePaymentConditionID == lPaymentCondition)
                    {
                        if (rs[5].bValue) // If this PaymentCondition needs bank account data, activate it only if the bank account data already has been entered 
                        {
                            // Without a saved payment row for the cart and without a continue
                            // button, the radio stays unchecked and the cart's PaymentCondition is
                            // set to NULL.
                            if (DataMethods.gbDBExists(moPortalInfo.oClientInfo, "*", "tdWPShoppingCartPayment", "ShoppingCartID=" + lShoppingCartID.ToString(), wfEnumDataSources.wfDataSourceClient) || bPressButton)
                                osHTML.bAppend(" checked=\"checked\" ");
                            else
                                DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "PaymentCondition=NULL", "ShoppingCartID=" + lShoppingCartID.ToString());
                        }
                        else
                        {
                            osHTML.bAppend(" checked=\"checked\" ");
                        }                        
                    }
                    if (!string.IsNullOrEmpty(sWPFormatCheckbox))
                        osHTML.bAppend(" class=\"" + sWPFormatCheckbox + "\" ");
                    osHTML.bAppend(">");
                    // Falls gewünscht die Kosten darstellen
                    if (bDisplayPrice)
                    {
                        dPaymentCost = 0;
                        decimal dSalesTax = 0;
                        ShopFunctions.gbGetPaymentCost(moPortalInfo, oShoppingCart, lPaymentCondition, ref dPaymentCost, ref dSalesTax);
                        // Cost is formatted with two decimals, e.g. 2.5 with unit EUR gives
                        // "2.50&nbsp;EUR" after the name.
                        sName = sName + "&nbsp;(" + DataTypeFunctions.gsFormatNumber(dPaymentCost, 2) + "&nbsp;" + sCurrUnit + ")";
                    }

                    // Name and description are each wrapped in the portal's configured label tag.
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    if (!string.IsNullOrEmpty(sWPFormatName))
                        osHTML.bAppend(" class=\"" + sWPFormatName + "\" ");
                    osHTML.bAppend(">" + sName + "</" + moPortalInfo.sLabelTag + ">");

                    osHTML.bAppend("</label>");

                    if (!string.IsNullOrEmpty(sDesc))
                    {
                        osHTML.bAppend("<DIV ");
                        if (!string.IsNullOrEmpty(sWPFormatDesc))
                            osHTML.bAppend(" class=\"" + sWPFormatDesc + "\" ");
                        osHTML.bAppend(">");
                        osHTML.bAppend("<" + moPortalInfo.sLabelTag + ">" + sDesc + "</" + moPortalInfo.sLabelTag + ">");
                        osHTML.bAppend("</DIV>");
                    }

                    osHTML.bAppend("<BR>");
                    // Bank inputs are drawn for every condition whose collection type needs an
                    // account, not only the active one; their names carry the condition ID, which
                    // keeps the values apart.
                    if (rs[5].bValue)
                    {
                        DynamicObject oDyn = null;
                        // Values cached by the last bExecuteCmd win. Only without them is the
                        // cart's saved payment row loaded, stored under keys for the condition
                        // being drawn, e.g. IBAN_7 for condition 7.
                        oDyn = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString());
                        if (oDyn == null)
                        {
                            FastRecordset rsPaymentData = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "Bank,BankIBAN,BankBIC,BankAccountOwner", "tdWPShoppingCartPayment", "tdWPShoppingCartPayment.ShoppingCartID=" + lShoppingCartID.ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
                            if (!rsPaymentData.EOF)
                            {
                                oDyn = new DynamicObject();
                                oDyn.set_Prop("IBAN_" + lPaymentCondition.ToString(), rsPaymentData[1].sValue);
                                oDyn.set_Prop("BIC_" + lPaymentCondition.ToString(), rsPaymentData[2].sValue);
                                oDyn.set_Prop("BankAccountOwner_" + lPaymentCondition.ToString(), rsPaymentData[3].sValue);
                                oDyn.set_Prop("BankName_" + lPaymentCondition.ToString(), rsPaymentData[0].sValue);                                
                            }
                        }

                        // Banddaten holen von einen bestimmten Kunden
                        Recordset rsBankData = null;
                        // Customer bank data is loaded only when InitCustomerBankData is set and a
                        // customer is logged in; the query returns one row, ordered by defaultBAnk
                        // and then by the highest BankDataID.
                        if (oProps.get_bProp("InitCustomerBankData", false) && moPortalInfo.oLogInInfo.bLoggedIn && moPortalInfo.oLogInInfo.lCustomerID > 0)
                        {
                            rsBankData = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "top 1 BankIban,BankBic,Bank,BankAccountOwner", "tdBankData", "CustomerID = " + moPortalInfo.oLogInInfo.lCustomerID.ToString(), string.Empty, "defaultBAnk, BankDataID desc", wfEnumDataSources.wfDataSourceClient);
                        }

                        // Each input is switched on by its own property; the last argument marks
                        // the stored condition, so its fields submit on every change.
                        if (bShowIBAN)
                            mDrawInput(ref osHTML, this.moPortalInfo, "IBAN_" + lPaymentCondition.ToString(), sWPFormatInputLabel, sWPFormatInput, oDyn, bPressButton, rsBankData, lPaymentCondition == lActivePaymentConditionID);
                        if (bShowBIC)
                            mDrawInput(ref osHTML, this.moPortalInfo, "BIC_" + lPaymentCondition.ToString(), sWPFormatInputLabel, sWPFormatInput, oDyn, bPressButton, rsBankData, lPaymentCondition == lActivePaymentConditionID);
                        if (bShowBankAccountOwner)
                            mDrawInput(ref osHTML, this.moPortalInfo, "BankAccountOwner_" + lPaymentCondition.ToString(), sWPFormatInputLabel, sWPFormatInput, oDyn, bPressButton, rsBankData, lPaymentCondition == lActivePaymentConditionID);
                        if (bShowBankName)
                            mDrawInput(ref osHTML, this.moPortalInfo, "BankName_" + lPaymentCondition.ToString(), sWPFormatInputLabel, sWPFormatInput, oDyn, bPressButton, rsBankData, lPaymentCondition == lActivePaymentConditionID);
                    }

                    // Falls gewünscht Undelemente auf dem Container zeichnen
                    if (rs[4].lValue == (int)wfPaymentTypes.EC_Debt_Account)
                        bDrawChildElements(osHTML);

                    // Closes the container after the bank inputs and, for the EC_Debt_Account
                    // payment system only, after the child elements drawn into it.
                    osHTML.bAppend("</div>");
                    // Nächste zahlungsart
                    rs.MoveNext();
                }
                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
                osHTML.bAppend("</form>");

                // The continue button is hidden by a jQuery ready handler while a validation error
                // is pending or no condition is active.
                if (bPressButton && ( bLoadFromPriceGroupShop || lActivePaymentConditionID == 0)) 
                {
                    osHTML.bAppend("<script>");
                    osHTML.bAppend("$(document).ready(function() { $('#"+ sSubmitButtonName +"').hide(); });");
                    osHTML.bAppend("</script>");
                }
                    

                osHTML.bAppend("</div>");

                return true; // gbDraw
            }
        }

        /// <summary>
        /// Writes a label and a text input for one bank field. sField has the form
        /// &lt;kind&gt;_&lt;conditionID&gt;; the input name is sField itself, which is what
        /// bExecuteCmd matches against the selected condition.
        /// </summary>
        private void mDrawInput(ref FastString osHTML, PortalInfo oPortalInfo, string sField, string sClassInputLabel, string sClassInput, DynamicObject oDyn, bool bSubmitOnChange, Recordset rsBankData, bool bIsActive)
        {
            string sValue;
            string sLabel;

            // E.g. "IBAN_7" gives "IBAN", which is used as the label text unchanged, while
            // BankName and BankAccountOwner get German labels; every label goes through
            // translation.
            string sValueToCheck = sField.Split('_')[0];
            switch (sValueToCheck)
            {
                case "BankName":
                    sLabel = "Name des Kreditinstituts";
                    break;

                case "BankAccountOwner":
                    sLabel = "Name des Kontoinhabers";
                    break;

                default:
                    sLabel = sField.Split('_')[0];
                    break;
            }
            
            sValue = string.Empty;
            // A missing oDyn leaves the input without a cached value.
            if (oDyn != null)
                sValue = oDyn.get_sProp(sField, "");

            // Label
            osHTML.bAppend("<div");
            if (!string.IsNullOrEmpty(sClassInputLabel))
                osHTML.bAppend(" class=\"" + sClassInputLabel + "\" ");
            osHTML.bAppend(">");
            osHTML.bAppend("<" + oPortalInfo.sLabelTag + ">");
            osHTML.bAppend(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, sLabel, oPortalInfo.sLanguage));
            osHTML.bAppend("</" + oPortalInfo.sLabelTag + ">");
            osHTML.bAppend("</div>");

            // Eingabefeld
            osHTML.bAppend("<input name=\"" + sField + "\" ");
            if (!string.IsNullOrEmpty(sValue))
                osHTML.bAppend(" value=\"" + System.Net.WebUtility.HtmlEncode(sValue) + "\" "); // Den alten Wert direkt setzen
            if (!string.IsNullOrEmpty(sClassInput))
                osHTML.bAppend(" class=\"" + sClassInput + "\" ");
            // When customer bank data exists, its column matching the field kind is written as an
            // HTML-encoded value attribute; a kind with no matching case writes an empty value.
            if (rsBankData != null && !rsBankData.EOF)
            {

                string sWert = string.Empty;
                switch (sValueToCheck)
                {
                
                    case "IBAN":
                         sWert = rsBankData["BankIban"].sValue;
                        break;

                    case "BIC":
                         sWert = rsBankData["BankBic"].sValue;
                        break;                    
                    case "BankName":
                         sWert= rsBankData["Bank"].sValue;
                        break;

                    case "BankAccountOwner":
                         sWert = rsBankData["BankAccountOwner"].sValue;
                        break;                    
                }
               osHTML.bAppend("value=\"" + System.Net.WebUtility.HtmlEncode(sWert) + "\" "); // Den alten Wert direkt setzen
            }

            // Falls gewünscht auf change direkt den Wert an den Server senden
            if (bSubmitOnChange)
            {
                // Inputs of the stored condition submit on any change, while others submit only
                // when non-empty, so clearing a field of an unselected condition does not post.
                if (bIsActive)
                    osHTML.bAppend(" onChange =\"{ this.form.submit(); }\" ");
                else
                    osHTML.bAppend(" onChange =\"if(this.value) { this.form.submit(); }\" ");
            }
            osHTML.bAppend(">");

            osHTML.bAppend("<BR>");
        }

        /// <summary>
        /// Handles the post from bDraw's form. Once the properties are read it always returns true,
        /// and problems are reported through oErrors instead.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps()) return false;
            else
            {
                int lPaymentCondition;
                string sField;
                string sValue;
                string sMsg = string.Empty;
                string sBIC = string.Empty;
                string sAccountOwner = string.Empty;
                string sBankName = string.Empty;
                string sIBAN = string.Empty;
                bool bErrorMsg = false; ;

                // The template holds $1 for the field name, and each check replaces $1. As a
                // result, only the first missing field in the order IBAN, BIC, owner, bank name is
                // named, and an invalid IBAN replaces the whole message.
                sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie einen Wert im Feld '$1' an.", moPortalInfo.sLanguage);

                bool bCheckIBAN = oProps.get_bProp("CheckIBAN", false);

                // damit wir auf bei aktivem IBAN deriktiv wieder die Eingaben anzeigen können:
                DynamicObject oBankData = new DynamicObject();

                // Buttonanzeige überprüfen
                bool bPressButton = !string.IsNullOrEmpty(oProps.get_sProp("ContinueButtonName",""));


                lPaymentCondition = DataTypeFunctions.glCInt(moPortalInfo.oRequest.Form["PaymentConditionID"]);
                // The loop covers every form entry except the last. Only fields suffixed with the
                // selected condition ID fill the bank values, but every visited entry is copied
                // into oBankData.
                for (int i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
                {
                    sValue = moPortalInfo.oRequest.Form[i];
                    sField = moPortalInfo.oRequest.Form.Keys[i];

                    if (sField == "BIC_" + lPaymentCondition.ToString()) 
                        sBIC = sValue;
                    else if (sField == "IBAN_" + lPaymentCondition.ToString())
                        sIBAN = sValue;
                    else if (sField == "BankAccountOwner_" + lPaymentCondition.ToString())
                        sAccountOwner = sValue;
                    else if (sField == "BankName_" + lPaymentCondition.ToString())
                        sBankName = sValue;
                    oBankData.set_Prop(sField, sValue);
                }

                // When no condition was posted, nothing is cached or saved.
                if (lPaymentCondition == 0)
                    return true;

                // HasBankAccount is stored as -1 for true, so only conditions with an
                // account-based collection type are validated.
                bool bHasBankAccount = DataMethods.gbDBExists(moPortalInfo.oClientInfo, "*", "tdPaymentConditions C INNER JOIN tdCollectionTypes CT ON CT.CollectionTypeID=C.CollectionType", "C.ConditionID=" + lPaymentCondition.ToString() + " AND CT.HasBankAccount = -1", wfEnumDataSources.wfDataSourceClient);

                // Abspeichern falls angegeben:
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + lElementID.ToString(), oBankData);

                // The posted values were cached just before this check, so bDraw can redisplay
                // them whether or not validation passes.
                if (bHasBankAccount) // Error Handling or saving if nessessary
                {
                    // The IBAN is checked against SEPA rules only when CheckIBAN is set; an empty
                    // IBAN is reported as missing instead.
                    if (oProps.get_bProp("IBAN", false))
                    {
                        if (string.IsNullOrEmpty(sIBAN))
                        {
                            bErrorMsg = true;
                            sMsg = sMsg.Replace("$1", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "IBAN", moPortalInfo.sLanguage));
                        }
                        else if (bCheckIBAN && !SEPATools.gbCheckIBAN(sIBAN))
                        {
                            bErrorMsg = true;
                            sMsg = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Die angegebene IBAN ist nicht korrekt.", moPortalInfo.sLanguage);
                        }
                    }
                    if (oProps.get_bProp("BIC", false) && string.IsNullOrEmpty(sBIC))
                    {
                        bErrorMsg = true;
                        sMsg = sMsg.Replace("$1", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "BIC", moPortalInfo.sLanguage));
                    }
                    if (oProps.get_bProp("BankAccountOwner", false) && string.IsNullOrEmpty(sAccountOwner))
                    {
                        bErrorMsg = true;
                        sMsg = sMsg.Replace("$1", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Name des Kontoinhabers", moPortalInfo.sLanguage));
                    }
                    if (oProps.get_bProp("BankName", false) && string.IsNullOrEmpty(sBankName))
                    {
                        bErrorMsg = true;
                        sMsg = sMsg.Replace("$1", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Name des Kreditinstituts", moPortalInfo.sLanguage));
                    }



                    if (bErrorMsg) // Fehlermeldung wenn etwas fehlt
                    {
                        moPortalInfo.oClientInfo.oErrors.bAdd(sMsg);
                        Toolfunctions.gbSetWebPortalParam(moPortalInfo, "PaymentConditionError_" + lElementID.ToString(), "-1");
                        // Without a continue button, an error stops here and the condition stays
                        // unchanged; with one, execution falls through and the selected condition
                        // is still stored.
                        if (!bPressButton)
                            return true;
                    }
                    else
                    {
                        // A successful validation clears the error flag before the bank data is
                        // saved.
                        Toolfunctions.gbSetWebPortalParam(moPortalInfo, "PaymentConditionError_" + lElementID.ToString(), string.Empty);

                        // If saving the bank data fails, an error is added and the condition stays
                        // unchanged.
                        if (!ShopFunctions.gbSetBankData(moPortalInfo, sBankName, string.Empty, string.Empty, sAccountOwner, sIBAN, sBIC))
                        {
                            moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Die neue Bankverbindung konnte nicht verarbeitet werden. Bitte wählen Sie eine andere Zahlungsmethode.", moPortalInfo.sLanguage));
                            return true;
                        }
                    }
                }                

                
                // Reached for conditions without a bank account, after bank data has been saved,
                // or after a validation error in continue-button mode.
                ShopFunctions.gbSetPaymentCondition(moPortalInfo, lPaymentCondition);

                return true;
            }
        }

	}
}
