/*
 * Renders a product sign-up form for notifications and handles its submission. bDraw writes a POST
 * form back to the current page with an e-mail input, hidden ProductID and VariantID fields, and a
 * txtWebPortalCmd field holding this element's ID; bExecuteCmd then reads those same field names
 * from the request. When NoBots is set, bDraw stores a timestamp as a client value and adds a
 * hidden e-mail field, and bExecuteCmd reads both back to reject the request. A valid submission
 * either refreshes an open registration in tdWPProductNotifications or inserts a new one, then
 * sends two mails and creates a task. bOnInsertNewElement seeds the texts both methods read.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    public class ProductNotification : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Returns false only when the element properties cannot be read; without a ProductID
        /// portal parameter it writes nothing and still returns true, so the rest of the page
        /// renders normally.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            if (bReadProps() == false) return false;



            // Felder holen

            DynamicObject oProps = base.oProps;
            int intProID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
            int intVarID = 0;

            if (intProID == 0) return true;

            bool oNoBots = oProps.get_bProp("NoBots", false);
            string reCaptchaKey = base.oProps.get_sProp("reCaptchaAPIKey", "");

            // A variant ID is taken only when WithVariants is set, and the next line resets it to
            // 0 unless tdProductVariants holds that product/variant pair, so an unknown variant
            // falls back to the product itself.
            if (oProps.get_bProp("WithVariants", false)) intVarID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "VariantID");
            if (intVarID > 0 && !DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdProductVariants", "ProductID=" + intProID.ToString() + " AND VariantID=" + intVarID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) intVarID = 0;
            string wpFormatContainer = oProps.get_sProp("WPFormatContainer", "");
            // Each format uses its older Class* property only when the WPFormat* property is
            // empty; e.g. WPFormatContainer "" and ClassContainer "box" produce class="box", while
            // both empty write no class attribute at all.
            if (wpFormatContainer.bIsNullOrEmpty()) wpFormatContainer = oProps.get_sProp("ClassContainer", ""); // deprecated

            string wpFormatInputContainer = oProps.get_sProp("WPFormatInputContainer", "");
            if (wpFormatInputContainer.bIsNullOrEmpty()) wpFormatInputContainer = oProps.get_sProp("ClassInputContainer", ""); // deprecated

            string wpFormatLabel = oProps.get_sProp("WPFormatLabel", "");
            if (wpFormatLabel.bIsNullOrEmpty()) wpFormatLabel = oProps.get_sProp("ClassLabel", ""); // deprecated

            string wpFormatInput = oProps.get_sProp("WPFormatInput", "");
            if (wpFormatInput.bIsNullOrEmpty()) wpFormatInput = oProps.get_sProp("ClassInput", ""); // deprecated

            string wpFormatButtonContainer = oProps.get_sProp("WPFormatButtonContainer", "");
            if (wpFormatButtonContainer.bIsNullOrEmpty()) wpFormatButtonContainer = oProps.get_sProp("ClassButtonContainer", ""); // deprecated

            string wpFormatButton = oProps.get_sProp("WPFormatButton", "");
            if (wpFormatButton.bIsNullOrEmpty()) wpFormatButton = oProps.get_sProp("ClassButton", ""); // deprecated

            // The form posts back to the current page; the hidden txtWebPortalCmd field written
            // near the end carries this element's ID along with the posted fields.
            string sAction = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID);

            // Zeichnen

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "_container\"");
            if (wpFormatContainer.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + wpFormatContainer + "\"");
            osHTML.bAppend(">");

            osHTML.bAppend("<form method=\"post\" action=\"" + sAction + "\" ");
            osHTML.bAppend(" id=\"" + sElementName + "-form\" ");
            osHTML.bAppend(">");
            if (oNoBots == true)
            {
                // The draw time is stored in ticks under a key built from the element ID;
                // bExecuteCmd reads the same key and measures the time up to submission, so this
                // must run on every draw of a NoBots form.
                ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, $"wfTS_{lElementID}", DateTime.Now.Ticks);

                // The hidden input named EMailwf must stay empty: bExecuteCmd rejects the request
                // when this field arrives with any value.
                osHTML.bAppend("<label style=\"display: none;\">Bitte tragen Sie hier NICHTS ein!</label><input ID=\"_T_EMail_T_" + mlElementID + "\" type=\"EMail\" for=\"EMail\" name=\"EMailwf\" style=\"display: none;\"  /> ");
            }
            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "_input_container\"");
            if (wpFormatInputContainer.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + wpFormatInputContainer + "\"");
            osHTML.bAppend(">");

            // The label, with its for attribute pointing at the e-mail input's ID, is written only
            // when InputLabelText has a value.
            string sText = gsGetShortText("InputLabelText");
            if (sText.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<label for=\"" + sElementName + "_input\"");
                // IDs grundsätzlich schreiben
                osHTML.bAppend(" id=\"" + sElementName + "_label\"");
                if (wpFormatLabel.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + wpFormatLabel + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(gsGetShortText("InputLabelText"));
                osHTML.bAppend("</label>");
            }

            string sValue = gsGetShortText("InputPlaceholder");

            string sEMail = "";
            // Prefilling needs both the property and a logged-in user; the address comes from
            // tdContacts when a ContactID above 0 is set, otherwise from the tdAddresses row of
            // the logged-in address.
            if (oProps.get_bProp("PrefillEMailFromLoggedInUser", false) && moPortalInfo.oLogInInfo.bLoggedIn)
            {
                if (moPortalInfo.oLogInInfo.lContactID > 0)
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdContacts", "ContactID=" + moPortalInfo.oLogInInfo.lContactID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                else
                    sEMail = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            // The input name EMailAddress is the request field bExecuteCmd validates and stores.
            osHTML.bAppend("<input type=\"email\" name=\"EMailAddress\" autocomplete=\"off\"");
            osHTML.bAppend(" id=\"" + sElementName + "_input\"");

            if (wpFormatInput.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + wpFormatInput + "\"");
            if (sEMail.bIsNotNullOrEmpty()) osHTML.bAppend(" value=\"" + sEMail + "\"");
            if (sValue.bIsNotNullOrEmpty()) osHTML.bAppend(" placeholder=\"" + sValue + "\"");
            if (oProps.get_bProp("SetRequiredAttribute", false) == true) osHTML.bAppend(" required");

            osHTML.bAppend(">");

            // Input Container schließen
            osHTML.bAppend("</div>");

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + sElementName + "_button_container\"");
            if (wpFormatButtonContainer.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + wpFormatButtonContainer + "\"");
            osHTML.bAppend(">");
            string strCaptchaBtnID = sElementName + "_button";
            // With a reCAPTCHA key set, the submit button's ID is published as the
            // CurrentFormSumbmitElementID portal parameter only while the child elements are
            // drawn, and cleared again right after them.
            if (!String.IsNullOrWhiteSpace(reCaptchaKey)) Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID", strCaptchaBtnID);

            bDrawChildElements(osHTML);
            if (!String.IsNullOrWhiteSpace(reCaptchaKey))
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID", String.Empty);
            string strBtnText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextButton");
            osHTML.bAppend("<button type=\"submit\"");
            osHTML.bAppend(" id=\"" + strCaptchaBtnID + "\"");
            if (wpFormatButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + wpFormatButton + "\"");
            // With a reCAPTCHA key set the submit button is written disabled.
            if (!String.IsNullOrWhiteSpace(reCaptchaKey))
                osHTML.bAppend(" disabled=\"true\" ");
            osHTML.bAppend(">");
            osHTML.bAppend(strBtnText);
            osHTML.bAppend("</button>");
            osHTML.bAppend("</div>");

            // VariantID is posted only when WithVariants is set, matching bExecuteCmd, which reads
            // it under the same condition.
            osHTML.bAppend("<input type=\"hidden\" name=\"ProductID\" value=\"" + intProID.ToString() + "\">");
            if (oProps.get_bProp("WithVariants", false))
                osHTML.bAppend("<input type=\"hidden\" name=\"VariantID\" value=\"" + intVarID.ToString() + "\">");

            // WPElementCmd
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\">");

            osHTML.bAppend("</form>");
            osHTML.bAppend("</div>");
            return true;
        }


        /// <summary>
        /// Returns false when properties cannot be read or when the product or e-mail check fails;
        /// rejections by the NoBots checks return true after adding an error, a failed reCAPTCHA
        /// check returns true without adding one here, and a finished registration returns true.
        /// </summary>
        public override bool bExecuteCmd()
        {
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            if (bReadProps() == false) return false;

            int intProID;
            string strMail = String.Empty;
            DynamicObject oProps = base.oProps;
            string reCaptchaKey = base.oProps.get_sProp("reCaptchaAPIKey", "");


            if (oProps.get_bProp("NoBots", false)) { 
                // Vor Spam schützen
                long tsStart = Convert.ToInt64(ClientValues.gsGetClientValue(moPortalInfo.oClientInfo, $"wfTS_{lElementID.ToString()}", "0"));
                if (tsStart > 0)
                {
                    // Submissions under 3 seconds or over 10 hours after the draw are rejected;
                    // e.g. a post 2 seconds after drawing gives TotalSeconds 2 and fails, one
                    // after 5 minutes passes.
                    var allowSubmissionInSec = TimeSpan.FromTicks(DateTime.Now.Ticks - tsStart);
                    if (allowSubmissionInSec.TotalSeconds < 3d || allowSubmissionInSec.TotalHours > 10d)
                    {
                        moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler innerhalb der Zeitvalidierung. Anfrage zu schnell oder zu langsam.", moPortalInfo.sLanguage));
                        return true;
                    }
                }
                if (!string.IsNullOrEmpty(moPortalInfo.oRequest.Form["EMailwf"]))
                {
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler innerhalb der Feldvalidierung. Es wurde ein verstecktes E-Mail Feld befüllt.", moPortalInfo.sLanguage));
                    return true;
                }
            }

            // Google ReCaptcha Validierung
            string responseFromClient = moPortalInfo.oRequest.Form["g-recaptcha-response"];
            // The reCAPTCHA check runs whether or not NoBots is set, using the configured key and
            // the posted g-recaptcha-response value.
            bool bValidConformation = Toolfunctions.gbValidateReCaptchaV2(moPortalInfo, reCaptchaKey, responseFromClient);
            if (!bValidConformation) return true;

            // Neue Nachricht speichern
            intProID = DataTypeFunctions.glCInt(moPortalInfo.oRequest.Params.Get("ProductID"));
            strMail = StringFunctions.Left(moPortalInfo.oRequest.Params.Get("EMailAddress"), 80);
            // The product must exist, have InActive=0 and be listed in tdWebshopProducts; a
            // ProductID of 0, which glCInt yields for a missing value, fails before any query
            // runs.
            if (intProID == 0 || !DataMethods.gbDBExists(oClientInfo, "p.ProductID", "tdProducts p INNER JOIN tdWebshopProducts wsp ON wsp.ProductID=p.ProductID", "p.ProductID=" + intProID.ToString() + " AND p.InActive=0", PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oClientInfo.oErrors.bAdd(gsGetShortText("ProductError"));
                return false;
            };

            // $EMailAddress$ in the EMailFormatError text is replaced with the submitted address
            // so the message can show it.
            if (!BasicFunctions.gbCheckEmailAdress(strMail) || strMail.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(gsGetShortText("EMailFormatError").Replace("$EMailAddress$", strMail));
                return false;
            };

            int intVarID = 0;
            if (oProps.get_bProp("WithVariants", false))
                intVarID = DataTypeFunctions.glCInt(moPortalInfo.oRequest.Params.Get("VariantID"));
            // The variant is checked again against tdProductVariants because this value comes from
            // the request, not from the drawn page; an unknown pair is stored as variant 0.
            if (intVarID > 0 && !DataMethods.gbDBExists(moPortalInfo.oClientInfo, "ProductID", "tdProductVariants", "ProductID=" + intProID.ToString() + " AND VariantID=" + intVarID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) intVarID = 0;

            // One parameter set serves the existence check, the update and the insert;
            // NotificationID is added only on the insert path, and LoggedIn is stored as an
            // integer through glCInt.
            var queryParams = new QueryParams();
            queryParams.AddParam("ProductID", intProID);
            queryParams.AddParam("VariantID", intVarID);
            queryParams.AddParam("EMail", strMail);
            queryParams.AddParam("ElementID", lElementID);
            queryParams.AddParam("LanguageID", moPortalInfo.sLanguage);
            queryParams.AddParam("AddressID", moPortalInfo.oLogInInfo.lAddressID);
            queryParams.AddParam("ContactID", moPortalInfo.oLogInInfo.lContactID);
            queryParams.AddParam("CustomerID", ProductFunctions.glGetTemplateCustomer(moPortalInfo));
            queryParams.AddParam("LoggedIn", DataTypeFunctions.glCInt(moPortalInfo.oLogInInfo.bLoggedIn));

            bool success = false;
            // An open registration matches product, variant, e-mail and element with
            // IsCompleted=0; rows marked completed do not match, so the same address can register
            // again afterwards as a new row.
            string where = "ProductID=@ProductID AND VariantID=@VariantID AND EMail=@EMail AND ElementID=@ElementID AND IsCompleted=0";
            if (DataMethods.gbDBExistsPQ(
                _oClientInfo: oClientInfo,
                _sField: "ProductID",
                _sTable: "tdWPProductNotifications",
                _sWhere: where,
                _oParams: queryParams,
                _eDataSource: PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                // A repeat registration always refreshes LanguageID and updates the address,
                // contact, customer and login columns only when the user is logged in now, so an
                // anonymous repeat keeps the values stored earlier.
                string fields = "LanguageID=@LanguageID";
                if (moPortalInfo.oLogInInfo.bLoggedIn)
                {
                    fields += ", AddressID=@AddressID, ContactID=@ContactID, CustomerID=@CustomerID, LoggedIn=@LoggedIn";
                }
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdWPProductNotifications", fields, where, queryParams);
                success = true;
            } else
            {
                // A new row takes its ID from RecordID.glGetNextRecordID and counts as a success
                // only when the insert reports more than 0 affected rows; RegistrationDate is set
                // by the database's GETDATE().
                queryParams.AddParam("NotificationID", RecordID.glGetNextRecordID(oClientInfo, "tdWPProductNotifications"));
                var success2 = (DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdWPProductNotifications (NotificationID, ProductID, VariantID, EMail, RegistrationDate, ElementID, LanguageID, AddressID, ContactID, CustomerID, LoggedIn) VALUES (@NotificationID, @ProductID, @VariantID, @EMail, GETDATE(), @ElementID, @LanguageID, @AddressID, @ContactID, @CustomerID, @LoggedIn)", queryParams) > 0);
                if (success2) { 
                    success = true;
                 }
            }

            if (success)
            {
                // The success text, if any, is shown as info text; the mails and the task follow
                // for both new and refreshed registrations.
                string sSuccessText = gsGetShortText("SuccessText");
                if (sSuccessText.bIsNotNullOrEmpty()) Toolfunctions.gbSetInfoText(moPortalInfo, sSuccessText);

                // The first mail uses RegistrationMailTemplateID and goes to the submitted
                // address; the second uses RegistrationInfoMailTemplateID and goes to InfoEMailTo,
                // with the submitted address as the last address argument; their results are not
                // checked.
                ProductNotificationTools.gbSendProductNotificationMail(moPortalInfo, oProps, lElementID, intProID, intVarID, oProps.get_lProp("RegistrationMailTemplateID", 0), strMail, strMail, moPortalInfo.sLanguage);
                ProductNotificationTools.gbSendProductNotificationMail(moPortalInfo, oProps, lElementID, intProID, intVarID, oProps.get_lProp("RegistrationInfoMailTemplateID", 0), oProps.get_sProp("InfoEMailTo", ""), strMail, moPortalInfo.sLanguage);
                ProductNotificationTools.gbCreateProductNotificationTask(moPortalInfo, oProps, lElementID, intProID, intVarID, strMail, oProps.get_sProp("TaskDescRegistration", ""));
                // A TargetPageID above 0 sets the page shown after the submission.
                if (oProps.get_lProp("TargetPageID", 0) > 0)
                    moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageID", 0);
            } else
            {
                // A failed insert only adds a generic translated error; the method still returns
                // true.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oClientInfo, "Es ist ein Fehler aufgetreten", moPortalInfo.sLanguage));
            }

            return true;
        }


        /// <summary>
        /// Seeds the translated default texts read by bDraw and bExecuteCmd, sets the SSL property
        /// to -1, and stores a ProductContent HTML block with $-delimited placeholders such as
        /// $ProductDesc$ and $ProductPrice$, which nothing in this file replaces.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "InputLabelText", "E-Mail-Adresse");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "TextButton", "Speichern");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ProductError", "Der Artikel existiert nicht.");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "EMailFormatError", "Die E-Mail-Adresse hat nicht das richtige Format.");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "SuccessText", "Die Benachrichtigung für den Artikel wurde erfolgreich gespeichert.");
            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "SSL", "-1");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ProductContent", @"<hr />
<table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""100%"" align=""center"" role=""presentation"">
    <tr>
        <td width=""150"" align=""left"" valign=""top"" style=""padding-left:10px;"">
            <a href=""$ProductDetailPageURL$"" target=""_blank"" style=""text-decoration:none;"">
                <img src=""$ProductMainPictureURL$"" style=""display:block;width:100%;max-width:150px;"" width=""150"" border=""0"" alt=""$ProductDesc$"" />
            </a>
       </td>
        <td align=""left"" valign=""top"" style=""padding-right:10px;"" >
            <table border=""0"" cellpadding=""0"" cellspacing=""0"" width=""100%"" align=""left"" role=""presentation"">
                <tr>
	                <td align=""left"" style=""padding-left:15px;""><a href=""$ProductDetailPageURL$"" target=""_blank"" style=""text-decoration:none;color:#000;"">$ProductDesc$</a></td>
                </tr>
                <tr>
	                <td align=""left"" style=""font-weight:bold;padding-left:15px;padding-top:8px;padding-bottom:8px"">$ProductPrice$ $CurrUnit$</td>
                </tr>
                <tr>
	                <td align=""left"" style=""padding-left:15px;font-size:12px;"">Artikel-Nr. $ProductNumber$</td>
                </tr>
            </table>
        </td>
    </tr>
</table>
<hr />", true);
            return true;
        }
    }
}
