/*
 * Renders one shop button for a single payment condition and applies that condition when the
 * button is posted. bDraw hides the button unless the condition is allowed, both for the current
 * shop and for the template customer or its customer group. When the shopping cart holds a
 * condition that is no longer allowed, bDraw first replaces it with an allowed one. bDraw also
 * marks the button active when it matches the cart and shows any error text left in the session.
 * bExecuteCmd repeats the same allow checks on the posted condition and validates the bank or
 * credit card fields, depending on the DataSource property. On failure it stores an error message
 * in the session under this element's ID, which bDraw reads back. Only when validation passes does
 * it save the condition and set the target page.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;

using dorrador.TalsaLor.Accounting.PaymentSEPA;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.Elements.Forms;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Page element whose form posts back to the current page with its own element ID, so that
    /// bDraw and bExecuteCmd work as one pair.
    /// </summary>
    public class SetPaymentCondition : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            const string sSourceClassName = "WPElementsShop.SetPaymentCondition.bDraw";

            if (!bReadProps())
                return false;

            DynamicObject oProps = this.oProps;
            // The extended format property takes precedence over the plain class property. The
            // active class is used only when this element's condition matches the cart's
            // condition.
            string class_ = oProps.get_sProp("WPFormatButtonActiveExt", "");
            if (string.IsNullOrEmpty(class_))
                class_ = oProps.get_sProp("ClassButtonActive", "");
            string class_2 = oProps.get_sProp("WPFormatButtonExt", "");
            if (string.IsNullOrEmpty(class_2))
                class_2 = oProps.get_sProp("ClassButton", "");
            // The condition this element offers. It is 0 when the property is unset, and the same
            // value is posted back in txtPaymentCondition.
            int num = oProps.get_lProp("PaymentCondition", 0);
            string text = oProps.get_sProp("DataSource", "");
            int num2 = ShopFunctions.glGetCurrentShopID(this.moPortalInfo);
            // A shop restricts conditions only if it has rows in tdWPShopPaymentConditions. For
            // example, if shop 5 lists conditions 1 and 3, an element for condition 2 returns true
            // and draws nothing, while a shop with no rows allows every condition.
            if (DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "*", "tdWPShopPaymentConditions", "ShopID=" + num2.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                if (!DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "*", "tdWPShopPaymentConditions", "ShopID=" + num2.ToString() + " AND ConditionID=" + num.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    return true;
                }
            }
            // This second filter uses the customer or customer-group lists in
            // mbCheckPaymentConditionAllowed. Returning true keeps the page rendering, just
            // without this button.
            if (!SetPaymentCondition.mbCheckPaymentConditionAllowed(this.moPortalInfo, num))
            {
                return true;
            }
            Recordset recordset = ShopFunctions.grsGetAllowedPaymentConditions(this.moPortalInfo);
            List<DynamicObject> list = recordset.goDynObjectList();
            int lActivePaymentConditionID = 0;
            // The repair step below runs only for an existing cart row whose CartType is 1.
            // Otherwise lActivePaymentConditionID stays 0.
            int num3 = ShoppingCartFunctions.glGetCurrentShoppingCart(this.moPortalInfo, (int)dorrador.Sys.wfEnumCartTypes.WPSHOPPINGCART_SHOPPING);
            if (num3 > 0 && DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "1", "tdWPShoppingCarts", "ShoppingCartID=" + num3.ToString() + " AND CartType =" + 1.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                lActivePaymentConditionID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "PaymentCondition", "tdWPShoppingCarts", "ShoppingCartID=" + ShoppingCartFunctions.glGetCurrentShoppingCart(this.moPortalInfo).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // If the cart's stored condition is not in the allowed list, the first allowed
                // condition without HasBankAccount is written to the cart. For example, if the
                // cart has 4 and the allowed list is 2 (bank account) and 3, then 3 is saved. If
                // every allowed condition needs a bank account, the cart is left unchanged.
                if (list.Count > 0 && !list.Exists((DynamicObject x) => x.get_lProp("ConditionID", 0) == lActivePaymentConditionID) && list.Exists((DynamicObject x) => !x.get_bProp("HasBankAccount", false)))
                {
                    lActivePaymentConditionID = list.Find((DynamicObject x) => !x.get_bProp("HasBankAccount", false)).get_lProp("ConditionID", 0);
                    ShopFunctions.gbSetPaymentCondition(this.moPortalInfo, lActivePaymentConditionID);
                }
            }
            string text2 = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "ButtonText", false);
            // An empty DataSource is written back as "PaymentConditions" into the stored element
            // properties. The local text stays empty for the rest of this draw.
            if (text.bIsNullOrEmpty())
            {
                EditTools.gbSetElementPropertyValue(this.moPortalInfo.oClientInfo, this.lElementID, "DataSource", "PaymentConditions");
            }
            // The ConditionID portal parameter is set before the data source record is fetched on
            // the next line.
            Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "ConditionID", num);
            FormTools.gbGetDataSourceRecord(this.moPortalInfo, text, this.lElementID, "");
            // Error text stored by bExecuteCmd under this element's ID is copied into the current
            // form record's ElementErrText, but only when such a record exists and is not at EOF.
            string text3 = this.moPortalInfo.oClientInfo.oSessionCache.gsGetValue("Webportal", "PaymentCondErrText", this.lElementID.ToString(), "");
            if (text3.bIsNotNullOrEmpty())
            {
                Recordset recordset2 = FormTools.grsGetCurrentFormRecord(this.moPortalInfo);
                if (recordset2 != null && !recordset2.EOF)
                {
                    recordset2["ElementErrText"].Value = text3;
                }
            }
            // The session flag WebPortal/Form/IsActive is set to -1 for the button matching the
            // cart's condition and to 0 otherwise. The active button also switches to the active
            // class when one is configured.
            if (lActivePaymentConditionID == num)
            {
                this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "IsActive", -1);
                if (!string.IsNullOrEmpty(class_))
                {
                    class_2 = class_;
                }
            }
            else
            {
                this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "IsActive", 0);
            }
            // The form posts to the current page. Child element inputs are submitted with it, and
            // the hidden fields carry this element's ID and the condition number that bExecuteCmd
            // reads.
            string text4 = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, false, "", 0);
            osHTML.bAppend("<form method=\"post\" action=\"" + text4 + "\">");
            this.bDrawChildElements(osHTML);
            osHTML.bAppend("<input type=\"submit\" value=\"" + text2 + "\"");
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            if (class_2.bIsNotNullOrEmpty())
            {
                osHTML.bAppend(" class=\"" + class_2 + "\"");
            }
            osHTML.bAppend(">");
            osHTML.bAppend("<input type=\"hidden\" name=\"txtPaymentCondition\" value=\"" + num.ToString() + "\" >");
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");
            osHTML.bAppend("</form>");
            return true;
        }

        /// <summary>
        /// Handles the post from bDraw's form. It returns true even when the input is rejected,
        /// reporting problems only through the session error text.
        /// </summary>
        public override bool bExecuteCmd()
        {
            const string sSourceClassName = "WPElementsShop.SetPaymentCondition.bExecuteCmd";

            if (!bReadProps())
                return false;

            bool bFormError = false;

            // A missing or non-numeric field converts to 0 here, and the whole command is skipped.
            int num = DataTypeFunctions.glCInt(this.moPortalInfo.oRequest.Form["txtPaymentCondition"]);
            if (num != 0)
            {
                int lShopID = ShopFunctions.glGetCurrentShopID(this.moPortalInfo);
                // These are the same shop and customer checks as in bDraw, applied to the posted
                // value. A condition that fails them is ignored without saving anything.
                if (DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "*", "tdWPShopPaymentConditions", "ShopID=" + lShopID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    if (!DataMethods.gbDBExists(this.moPortalInfo.oClientInfo, "*", "tdWPShopPaymentConditions", "ShopID=" + lShopID.ToString() + " AND ConditionID=" + num.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        return true;
                    }
                }
                if (!SetPaymentCondition.mbCheckPaymentConditionAllowed(this.moPortalInfo, num))
                {
                    return true;
                }
                if (this.oProps.get_sProp("DataSource", "") == "PaymentBankData")
                {
                    // CheckIBAN affects only the IBAN branch, where it adds a checksum test
                    // through SEPATools.gbCheckIBAN.
                    bool bProp = this.oProps.get_bProp("CheckIBAN", false);
                    string str = this.moPortalInfo.oRequest.Form["Bank"];
                    string str2 = this.moPortalInfo.oRequest.Form["BankNumber"];
                    string str3 = this.moPortalInfo.oRequest.Form["BankAccountNumber"];
                    string str4 = this.moPortalInfo.oRequest.Form["BankAccountOwner"];
                    string str5 = this.moPortalInfo.oRequest.Form["BankIBAN"];
                    string str6 = this.moPortalInfo.oRequest.Form["BankBIC"];
                    string str7 = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Bitte geben Sie einen Wert im Feld $1 an.", this.moPortalInfo.sLanguage);

                    // There are three cases. If an account number or bank code is given, then
                    // account number, bank code, bank and owner are all required. Otherwise, if
                    // IBAN or BIC is given, IBAN is required. If none of these is given, the user
                    // is asked to enter bank details.
                    if (str2.bIsNotNullOrEmpty() || str3.bIsNotNullOrEmpty())
                    {
                        if (str3.bIsNullOrEmpty())
                        {
                            bFormError = true;
                            // After the first Replace, "$1" is gone, so later Replace calls change
                            // nothing. The message therefore names only the first missing field in
                            // the order account number, bank code, bank, owner. For example, with
                            // bank and owner both empty, it names the bank.
                            str7 = str7.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Kontonummer", this.moPortalInfo.sLanguage));
                        }
                        if (str2.bIsNullOrEmpty())
                        {
                            bFormError = true;
                            str7 = str7.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Bankleitzahl", this.moPortalInfo.sLanguage));
                        }
                        if (str.bIsNullOrEmpty())
                        {
                            bFormError = true;
                            str7 = str7.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Bank", this.moPortalInfo.sLanguage));
                        }
                        if (str4.bIsNullOrEmpty())
                        {
                            bFormError = true;
                            str7 = str7.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Kontoinhaber", this.moPortalInfo.sLanguage));
                        }
                    }
                    else if (str5.bIsNotNullOrEmpty() || str6.bIsNotNullOrEmpty())
                    {
                        // A BIC without an IBAN yields the missing-IBAN message. The account owner
                        // is not checked in this branch.
                        if (str5.bIsNullOrEmpty())
                        {
                            bFormError = true;
                            str7 = str7.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "IBAN", this.moPortalInfo.sLanguage));
                        }
                        else if (bProp && !SEPATools.gbCheckIBAN(str5))
                        {
                            bFormError = true;
                            str7 = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Die angegebene IBAN ist nicht korrekt.", this.moPortalInfo.sLanguage);
                        }
                    }
                    else
                    {
                        bFormError = true;
                        str7 = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Bitte tragen Sie Ihre Bankverbindung ein.", this.moPortalInfo.sLanguage);
                    }
                    // Save error message in session
                    if (bFormError)
                    {
                        // The key is the element ID, matching what bDraw reads into
                        // ElementErrText.
                        this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("Webportal", "PaymentCondErrText", this.lElementID.ToString(), str7);
                    }
                    // Bank data is saved whether or not a validation error was found. The payment
                    // condition itself is saved only later, when there is no error.
                    ShopFunctions.gbSetBankData(this.moPortalInfo, str, str2, str3, str4, str5, str6);
                }
                // This is a separate if rather than an else. DataSource can equal only one value,
                // so at most one of the two data branches runs.
                if (this.oProps.get_sProp("DataSource", "") == "PaymentCreditCardData")
                {
                    string str8 = this.moPortalInfo.oRequest.Form["CreditCard"];
                    string str9 = this.moPortalInfo.oRequest.Form["CreditCardNumber"];
                    string str10 = this.moPortalInfo.oRequest.Form["CreditCardHolder"];
                    string str11 = this.moPortalInfo.oRequest.Form["CreditCardCheckNumber"];
                    string str12 = this.moPortalInfo.oRequest.Form["CreditCardValidToMonth"];
                    string str13 = this.moPortalInfo.oRequest.Form["CreditCardValidToYear"];
                    string str14 = Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Bitte geben Sie einen Wert im Feld $1 an.", this.moPortalInfo.sLanguage);
                    // All six card fields are required. As with bank data, only the first missing
                    // one is named, in the order type, number, holder, month, year, check number.
                    if (str8.bIsNullOrEmpty())
                    {
                        bFormError = true;
                        str14 = str14.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Kreditkartentyp", this.moPortalInfo.sLanguage));
                    }
                    if (str9.bIsNullOrEmpty())
                    {
                        bFormError = true;
                        str14 = str14.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Kreditkartennummer", this.moPortalInfo.sLanguage));
                    }
                    if (str10.bIsNullOrEmpty())
                    {
                        bFormError = true;
                        str14 = str14.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Inhaber", this.moPortalInfo.sLanguage));
                    }
                    if (str12.bIsNullOrEmpty())
                    {
                        bFormError = true;
                        str14 = str14.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Gültig bis Monat", this.moPortalInfo.sLanguage));
                    }
                    if (str13.bIsNullOrEmpty())
                    {
                        bFormError = true;
                        str14 = str14.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Gültig bis Jahr", this.moPortalInfo.sLanguage));
                    }
                    if (str11.bIsNullOrEmpty())
                    {
                        bFormError = true;
                        str14 = str14.Replace("$1", Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo, "Prüfnummer", this.moPortalInfo.sLanguage));
                    }
                    // Save error message in session
                    if (bFormError)
                    {
                        this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("Webportal", "PaymentCondErrText", this.lElementID.ToString(), str14);
                    }
                    // Month and year are converted with glCInt, so blank or non-numeric values
                    // become 0. The card data is stored even when an error was found.
                    ShopFunctions.gbSetCreditCardData(this.moPortalInfo, str8, str9, str10, DataTypeFunctions.glCInt(str12), DataTypeFunctions.glCInt(str13), str11);
                }
                // Without errors, the condition is written to the cart. A nonzero TargetPage
                // property becomes the portal's target page.
                if (!bFormError)
                {
                    ShopFunctions.gbSetPaymentCondition(this.moPortalInfo, num);
                    int num2 = this.oProps.get_lProp("TargetPage", 0);
                    if (num2 != 0)
                    {
                        this.moPortalInfo.lTargetPage = num2;
                    }
                }
            }

            return true;
        }


        /// <summary>
        /// A template customer ID of 0 or less allows every condition. A customer-specific list in
        /// tdCustomerPaymentConditions takes precedence. Only if the customer has no rows is the
        /// customer group's list consulted, and an empty group or a group without rows allows
        /// everything. For example, if customer 7 has no rows and group "B" lists only condition 2,
        /// then condition 3 is refused.
        /// </summary>
        private static bool mbCheckPaymentConditionAllowed(PortalInfo oPortalInfo, int lPaymentCondition)
        {
            bool flag = true;
            int num = ProductFunctions.glGetTemplateCustomer(oPortalInfo);
            if (num > 0)
            {
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerPaymentConditions", "CustomerID=" + num.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    flag = DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerPaymentConditions", "ConditionID=" + lPaymentCondition.ToString() + " AND CustomerID=" + num.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else
                {
                    string text = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + num.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(text) && DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerGroupPaymentConditions", "CustomerGroupName =" + text.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        flag = DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ConditionID", "tdCustomerGroupPaymentConditions", "ConditionID=" + lPaymentCondition.ToString() + " AND CustomerGroupName =" + text.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                }
            }
            return flag;
        }


        /// <summary>
        /// Sets the default button text when the element is first placed. bDraw reads it as
        /// ButtonText.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, this.mlElementID, "ButtonText", "Auswählen", false);
            return true;
        }
    }
}
