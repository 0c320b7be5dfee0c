/*
 * Builds a product notification for a webshop product and either sends it as a templated e-mail or
 * records it as a task. The mail path reads the element's "ProductContent" text and fills the
 * placeholders it contains: the detail page URL, the main picture URL, the price, discount and
 * currency, and any product attributes. Each replacement is also stored in a dictionary, and its
 * keys and values are passed to the mail template as paired arrays. The task path raises a
 * before-event that may supply the description and text, then creates and saves a task linked to
 * the product. Both public methods return false when required input is missing.
 */
using dorrador.TalsaLor.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Collections.Generic;
using System.Linq;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    /// <summary>
    /// Diese Klasse verwaltet den Benachrichtigungsdienst für Produkte, die im Webshop nicht vorhanden sind.
    /// </summary>
    public class ProductNotificationTools
    {
        /// <summary>
        /// Eine Benachrichtigungs-E-Mail versenden.
        /// </summary>
        /// <param name="oPortalInfo">Das PortalInfo-Objekt des aktiven Portals (zum Abrufen des ClientInfo-Objekts und zum Verwenden von toolfunktionen).</param>
        /// <param name="oElementProps">Die Properties des zugrundeliegenden Elements (als DynamicObject-Wrapper).</param>
        /// <param name="lElementID">Die ElementID des aktuellen Elements.</param>
        /// <param name="lProductID">Die ID des Produkts.</param>
        /// <param name="lVariantID">Die ID der Variante des Produkts (optional, für Preisberechnung).</param>
        /// <param name="lMailTemplateID">Die zu verwendende E-Mail-Vorlage.</param>
        /// <param name="sMailTo">An wen die E-Mail gehen soll.</param>
        /// <param name="sNotificationEMail">Die in die E-Mail einzufügende E-Mail-Adresse des Benachrichtigungswunsches.</param>
        /// <param name="sLanguageID">Die Sprache der E-Mail.</param>
        public static bool gbSendProductNotificationMail(PortalInfo oPortalInfo, DynamicObject oElementProps, int lElementID, int lProductID, int lVariantID, int lMailTemplateID,
            string sMailTo, string sNotificationEMail, string sLanguageID)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            // Nothing is queried or sent unless a template, a product, a recipient and the
            // notification address are all given.
            if (lMailTemplateID == 0 || lProductID == 0 || sMailTo.bIsNullOrEmpty() || sNotificationEMail.bIsNullOrEmpty()) return false;

            // Maps each placeholder to its value, and the template also receives these values.
            // Each key is added at most once per call, because Dictionary.Add throws on a
            // duplicate key.
            Dictionary<string, string> oDictPlaceholders = new Dictionary<string, string>();

            // The element's own text is the body whose placeholders are replaced below, and it
            // ends up as the value of $ProductContent$.
            string sProductContent = Toolfunctions.gsGetElementText(oPortalInfo, lElementID, "ProductContent", true);

            Recordset oRecProduct = DataMethods.grsGetDBRecordset(oClientInfo, "tdProducts.ProductNumber, ISNULL(ISNULL(ISNULL(tdWebShopProductDesc.WebDescription,tdWebShopProducts.WebDescription),tdProductDesc.Name1),tdProducts.Name1) AS ProductDesc, ISNULL(tdProductDesc.Name2,tdProducts.Name2) AS ProductDesc2",
                "tdProducts INNER JOIN tdWebShopProducts ON tdProducts.ProductID=tdWebShopProducts.ProductID LEFT JOIN tdWebShopProductDesc ON tdProducts.ProductID=tdWebShopProductDesc.ProductID AND tdWebShopProductDesc.Language=" + sLanguageID.gs2Sql() + " LEFT JOIN tdProductDesc ON tdProducts.ProductID=tdProductDesc.ProductID AND tdProductDesc.Language=" + sLanguageID.gs2Sql() + " LEFT JOIN tdManufacturers ON tdProducts.ManufacturerID=tdManufacturers.ManufacturerID",
                "tdProducts.ProductID=" + lProductID + " AND tdProducts.InActive=0");

            int lProductDetailPageID = oElementProps.get_lProp("ProductDetailPageID");
            // A detail page set on the element wins, and 0 means unset, so the portal's fixed
            // detail page is used instead.
            if (lProductDetailPageID == 0) lProductDetailPageID = oPortalInfo.lFixedProductDetailPage;

            // Placeholder: ProductDetailPageURL (entweder aus den Element-Properties ermitteln oder aus dem PortalInfo-Objekt (FixedProductDetailPage)):
            if (StringFunctions.InStr(-1, sProductContent, "$ProductDetailPageURL$", false) != 0
                && lProductDetailPageID > 0)
            {
                // The product ID is passed into the link so the target page opens this product,
                // and the SSL flag comes from the element.
                string sProductDetailpage = Links.gsGetPageLink(oPortalInfo, lProductDetailPageID, 0,
                    oElementProps.get_bProp("SSL"), "", 0, lProductID, 0, true);
                sProductContent = StringFunctions.Replace(sProductContent, "$ProductDetailPageURL$", sProductDetailpage);
                // This is stored as well, so the template itself can use the placeholder outside
                // the product content.
                oDictPlaceholders.Add("$ProductDetailPageURL$", sProductDetailpage);
            }

            // Placeholder: ProductMainPictureURL
            if (StringFunctions.InStr(-1, sProductContent, "$ProductMainPictureURL$", false) != 0)
            {
                // If no image is found, the placeholder is replaced with this empty string.
                string sLogo = "";

                string sSelectFields = "TOP 1 D.DocumentID";
                if (!string.IsNullOrEmpty(oElementProps.get_sProp("ImgSize"))) sSelectFields += ", PI.ImageDocumentID"; else sSelectFields += ", 0 AS ImageDocumentID";

                string sTables = "tdWebshopProductDocuments WSPD";
                // A LEFT JOIN keeps the main document row even when no image of the requested size
                // exists, and ImageDocumentID is then null.
                if (!string.IsNullOrEmpty(oElementProps.get_sProp("ImgSize"))) sTables += " LEFT JOIN tdWebshopProductImages PI ON PI.MainDocumentID = WSPD.DocumentID AND PI.ImageSizeName=" + oElementProps.get_sProp("ImgSize").gs2Sql();
                sTables += " INNER JOIN tdDocuments D ON D.DocumentID = WSPD.DocumentID ";
                sTables += " INNER JOIN tsDocumentTypes DT ON DT.DocumentTypeID = D.DocumentType ";

                // Only image-type documents that are not private (PrivateDocID null or at most 0)
                // and are flagged as detail (-1) for this product qualify. Sorting by PosID with
                // TOP 1 picks the lowest position.
                string sClause = "DT.DocumentType='image' AND ISNULL(D.PrivateDocID,0)<=0 ";
                sClause = sClause.gsClauseAnd("WSPD.Detail=-1 AND WSPD.ProductID=" + lProductID);

                FastRecordset oRecLogo = DataMethods.gfrsGetFastRecordset(oClientInfo, sSelectFields, sTables, sClause, "", "WSPD.PosID", PublicEnums.wfEnumDataSources.wfDataSourceDefault);

                if (!oRecLogo.EOF)
                {
                    int lLogoID = oRecLogo["ImageDocumentID"].lValue;
                    // The resized image is preferred, and the original document is the fallback.
                    // Example: ImageDocumentID 0 and DocumentID 57 gives logo 57.
                    if (lLogoID == 0) lLogoID = oRecLogo["DocumentID"].lValue;

                    string sPath = "";
                    // With absolute links enabled a portal path is built, otherwise a plain
                    // document link. The path returned by ref is not used here.
                    if (oPortalInfo.bUseAbsoluteLinks)
                        sLogo = Toolfunctions.gsGetDocumentPortalPath(oPortalInfo, oElementProps.get_bProp("SSL"), lLogoID, false, "", ref sPath, "", false);
                    else
                        sLogo = DocDocumentsT.gsGetDocumentLink(oClientInfo, oElementProps.get_bProp("SSL"), lLogoID, false, "", ref sPath, "", false);
                }

                sProductContent = StringFunctions.Replace(sProductContent, "$ProductMainPictureURL$", sLogo);
                oDictPlaceholders.Add("$ProductMainPictureURL$", sLogo);
            }

            // Placeholder: ProductPrice
            if (StringFunctions.InStr(-1, sProductContent, "$ProductPrice$", false) != 0 || StringFunctions.InStr(-1, sProductContent, "$ProductDiscount$", false) != 0)
            {
                // The price and the discount are both computed when either placeholder is present,
                // because the final price depends on the discount.
                decimal lProductPrice = ProductFunctions.gcGetProductPrice(oPortalInfo, lProductID, lVariantID);
                lProductPrice = DataTypeFunctions.gcRound(lProductPrice, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundDown);

                decimal lDiscount = ProductFunctions.gcGetProductDiscount(oPortalInfo, lProductID, lVariantID);
                // The discount is applied as a percentage, and both steps round down to two
                // places. Example: 19.999 becomes 19.99, and with a 15 discount 19.99 × 85 / 100 =
                // 16.9915 becomes 16.99.
                lProductPrice = lProductPrice * (100 - lDiscount) / 100;
                lProductPrice = DataTypeFunctions.gcRound(lProductPrice, 2, DataTypeFunctions.wfEnumRoundMode.wfRoundDown);

                string sProductPrice = DataTypeFunctions.gsFormatNumber(lProductPrice, 2);
                string sProductDiscount = DataTypeFunctions.gsFormatNumber(lDiscount, 0);

                string sCurrUnit = ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);
                sProductContent = StringFunctions.Replace(sProductContent, "$ProductPrice$", sProductPrice);
                sProductContent = StringFunctions.Replace(sProductContent, "$ProductDiscount$", sProductDiscount);
                // $CurrUnit$ is only replaced inside this branch. Content that has $CurrUnit$ but
                // neither price placeholder keeps it unchanged.
                sProductContent = StringFunctions.Replace(sProductContent, "$CurrUnit$", sCurrUnit);

                oDictPlaceholders.Add("$ProductPrice$", sProductPrice);
                oDictPlaceholders.Add("$ProductDiscount$", sProductDiscount);
                oDictPlaceholders.Add("$CurrUnit$", sCurrUnit);
            }

            // Placeholder: ProductAttribute (2019-09-01: Offer ActivationGiftCard)
            if (StringFunctions.InStr(-1, sProductContent, "$ProductAttribute_", false) != 0)
            {
                // The helper adds its own entries to the same dictionary by ref and returns the
                // content with the attribute placeholders replaced.
                sProductContent = msReplaceAttributePlaceholders(oClientInfo, sProductContent, lProductID, ref oDictPlaceholders);
            }

            // This is added after all substitutions, so the stored content already holds the
            // resolved values.
            oDictPlaceholders.Add("$ProductContent$", sProductContent);
            oDictPlaceholders.Add("$ProductNumber$", oRecProduct["ProductNumber"].sValue);
            oDictPlaceholders.Add("$ProductDesc$", oRecProduct["ProductDesc"].sValue);
            oDictPlaceholders.Add("$ProductDesc2$", oRecProduct["ProductDesc2"].sValue);
            oDictPlaceholders.Add("$NotificationEMail$", sNotificationEMail);
            // With no logged-in address the placeholder is set to an empty string, so the template
            // never shows it unresolved.
            if (oPortalInfo.oLogInInfo.lAddressID > 0)
                oDictPlaceholders.Add("$NotificationAddress$", Entities.gsGetEntityDesc(oClientInfo, "Addresses", oPortalInfo.oLogInInfo.lAddressID));
            else
                oDictPlaceholders.Add("$NotificationAddress$", "");

            SendMailTemplateParams oParams = new SendMailTemplateParams();
            oParams.lTemplateID = lMailTemplateID;
            // A Dictionary's Keys and Values enumerate in matching order, so each placeholder
            // array entry lines up with its content entry.
            oParams.asPlaceHolders = oDictPlaceholders.Keys.ToArray();
            oParams.asPlaceHolderContents = oDictPlaceholders.Values.ToArray();
            oParams.sToEMail = sMailTo;
            oParams.sDefaultFrom = MailTools.sGetDefaultEMail(oClientInfo);
            oParams.lAddressID = oPortalInfo.oLogInInfo.lAddressID;
            oParams.lContactID = oPortalInfo.oLogInInfo.lContactID;
            // The mail is rendered in the given language rather than one derived from the address
            // or contact.
            oParams.sForceLanguage = sLanguageID;
            return MailTools.gbSendMailTemplate(oClientInfo, oParams);
        }

        /// <summary>
        /// Im gegebenen Seiteninhalt jeden Platzhalter ($ProductAttribute_kennzeichenname$) durch dessen Inhalt ersetzen und einen Dictionary für evtl. spätere
        /// Nutzung dieser Platzhalterersetzungen füllen (Sie werden dann in Plattformroutinen ersetzt)
        /// (2019-09-01 ProductAttribute eingeführt für Offer ActivationGiftCard (Weiterleitung per Email))
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sContent"></param>
        /// <param name="lProductID"></param>
        /// <param name="oDictPlaceholders"></param>
        /// <returns></returns>
        static string msReplaceAttributePlaceholders(ClientInfo oClientInfo, string sContent, int lProductID, ref Dictionary<string, string> oDictPlaceholders)
        {
            int lPos, lLoc, lLen, lLen1;
            string sChar;
            string sPlaceholderName = "";
            string sContentReplace = "";
            string sPlaceholder = "$ProductAttribute_";

            // The helper handles the first occurrence only, then recurses for later ones. Content
            // without the prefix comes back unchanged.
            lPos = StringFunctions.InStr(-1, sContent, sPlaceholder, false);
            if (lPos == 0) return sContent;

            // lLoc is the offset from the prefix start, and characters are collected until the
            // closing "$". Example: "$ProductAttribute_Code$" yields the name "Code". The loop
            // also stops once lLoc exceeds the content length.
            lLoc = sPlaceholder.Length;
            lLen = StringFunctions.Len(sContent);
            for (; ; )
            {
                sChar = StringFunctions.Mid(sContent, lPos + lLoc, 1);
                if (sChar == "$") break;
                lLoc++;
                if (lLoc > lLen) break;
                sPlaceholderName += sChar;
            }

            if (sPlaceholderName.bIsNotNullOrEmpty())
            {
                try
                {
                    // The attribute is read as column "Attr_<name>" of the row with EntityID 2000
                    // whose RecordID is the product. If the query throws, the failure is logged
                    // and the replacement stays empty.
                    sContentReplace = DataMethods.gsGetDBValue(oClientInfo, "Attr_" + sPlaceholderName, "tdAttributeValues", "EntityID=2000 AND RecordID=" + lProductID);
                }
                catch
                {
                    oClientInfo.LogSysEvent("ProductNotification.msReplaceAttributePlaceholders() - Kennzeichen existiert nicht: Attr_" + sPlaceholderName);
                }
            }
            // Every occurrence of this exact placeholder is replaced at once, so the same name is
            // not found again in later recursion and the Add below cannot repeat a key.
            sContent = StringFunctions.Replace(sContent, sPlaceholder + sPlaceholderName + "$", sContentReplace);
            oDictPlaceholders.Add(sPlaceholder + sPlaceholderName + "$", sContentReplace);       // Any frontend task needs these placeholders

            // Recursion continues only when the next occurrence lies after the one just handled.
            // An unterminated placeholder is not replaced, so it is found again at the same
            // position and recursion stops.
            lLen1 = StringFunctions.InStr(-1, sContent, sPlaceholder, false);
            if (lLen1 > lPos) return msReplaceAttributePlaceholders(oClientInfo, sContent, lProductID, ref oDictPlaceholders); else return sContent;
        }

        /// <summary>
        /// Erzeugt einen Anlegenden Task für eine Nachricht für Produkte, die im Webshop nicht vorhanden sind.
        /// </summary>
        /// <param name="oPortalInfo">Das PortalInfo-Objekt des aktiven Portals (zum Abrufen des ClientInfo-Objekts und zum Verwenden von toolfunktionen).</param>
        /// <param name="oElementProps">Die Properties des zugrundeliegenden Elements.</param>
        /// <param name="lElementID">Die ElementID des aktuellen Elements.</param>
        /// <param name="lProductID">Die ID des Produkts.</param>
        /// <param name="lVariantID">Die ID der Variante des Produkts (optional, für Preisberechnung).</param>
        /// <param name="sNotificationEMail">Die in die E-Mail einzufügende E-Mail-Adresse des Benachrichtigungswunsches.</param>
        /// <param name="sTaskDesc">Die Taskbeschreibung.</param>
        public static bool gbCreateProductNotificationTask(PortalInfo oPortalInfo, DynamicObject oElementProps, int lElementID, int lProductID, int lVariantID, string sNotificationEMail, string sTaskDesc)
        {
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            // A task needs a description plus either a team or a user from the element properties.
            if (sTaskDesc.bIsNullOrEmpty() || (oElementProps.get_lProp("TaskTeam") == 0 && oElementProps.get_sProp("TaskUser").bIsNullOrEmpty())) return false;

            TalsaLor.Base.General.Task oTask = new TalsaLor.Base.General.Task();

            // (2019-04-24) TaskTeam und TaskUser können per Event ersetzt werden.
            DynamicObject oParams = new DynamicObject();
            // The event receives the element properties and context. TaskTeam and TaskUser are
            // read from the element properties only after the event, and TaskDesc and TaskText are
            // read from oParams later.
            oParams.set_Prop("Props", oElementProps);
            oParams.set_Prop("PortalInfo", oPortalInfo);
            oParams.set_Prop("ElementID", lElementID);
            oParams.set_Prop("ProductID", lProductID);
            oParams.set_Prop("VariantID", lVariantID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal_ProductNotification", "CreateTask", "", oParams);

            // The task is initialised before its members are set.
            oTask.gbNew(oClientInfo);
            if (oElementProps.get_lProp("TaskTeam") > 0) oTask.oMember.set_Prop("TaskTeam", oElementProps.get_lProp("TaskTeam"));
            if (!string.IsNullOrEmpty(oElementProps.get_sProp("TaskUser"))) oTask.oMember.set_Prop("UserName", oElementProps.get_sProp("TaskUser"));
            oTask.oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oTask.oMember.set_Prop("TaskDate", System.DateTime.Today);
            oTask.oMember.set_Prop("TaskDueDate", System.DateTime.Today);
            oTask.oMember.set_Prop("CreationDate", DataTools.gsDateTime2Sql(System.DateTime.Now));
            // Type 2 with the command "Products;<id>" links the task to the product record.
            // Example: product 42 gives "Products;42".
            oTask.oMember.set_Prop("TaskType", 2);                                          // Entity
            oTask.oMember.set_Prop("TaskCommand", "Products;" + lProductID);               // MarkID    

            // Unlike the mail query, this uses only the base Name1 and Name2, with no language
            // lookup.
            Recordset oRecProduct = DataMethods.grsGetDBRecordset(oClientInfo, "tdProducts.ProductNumber, tdProducts.Name1 AS ProductDesc, tdProducts.Name2 AS ProductDesc2",
                "tdProducts INNER JOIN tdWebShopProducts ON tdProducts.ProductID=tdWebShopProducts.ProductID",
                "tdProducts.ProductID=" + lProductID + " AND tdProducts.InActive=0");

            // An inactive or non-webshop product ends here, after the event has already been
            // raised but before anything is saved.
            if (oRecProduct.EOF) return false;

            // Aufgabenbeschreibung festlegen. Entweder kommt diese aus der extra Property des Events, welches vorher raised wurde, oder sie wird hier erstellt.
            if (oParams.get_sProp("TaskDesc").bIsNotNullOrEmpty())
                oTask.oMember.set_Prop("TaskDesc", oParams.get_sProp("TaskDesc"));
            else
            {
                string sInfoProducts = Entities.gsGetEntityDesc(oClientInfo, "Products", lProductID);
                // "$1" is replaced with the product's entity description, then the product number
                // and names are filled in.
                sTaskDesc = sTaskDesc.Replace("$1", sInfoProducts);
                sTaskDesc = sTaskDesc.Replace("$ProductNumber$", oRecProduct["ProductNumber"].sValue);
                sTaskDesc = sTaskDesc.Replace("$ProductDesc$", oRecProduct["ProductDesc"].sValue);
                sTaskDesc = sTaskDesc.Replace("$ProductDesc2$", oRecProduct["ProductDesc2"].sValue);
                // The built description is cut to its first 200 characters. A description supplied
                // by the event is not shortened.
                oTask.oMember.set_Prop("TaskDesc", StringFunctions.Left(sTaskDesc, 200));
            }

            // Aufgabentext festlegen
            if (oParams.get_sProp("TaskText").bIsNotNullOrEmpty())
                oTask.oMember.set_Prop("TaskText", oParams.get_sProp("TaskText"));
            else
            {
                // The default text holds one CRLF-terminated line each for the number, the
                // description and the e-mail, plus the address when a user is logged in.
                string sTaskText = "Artikelnummer: " + oRecProduct["ProductNumber"].sValue + "\r\n";
                sTaskText += "Bezeichnung: " + oRecProduct["ProductDesc"].sValue + "\r\n";
                sTaskText += "E-Mail: " + sNotificationEMail + "\r\n";
                if (oPortalInfo.oLogInInfo.lAddressID > 0) sTaskText += "Adresse: " + Entities.gsGetEntityDesc(oClientInfo, "Addresses", oPortalInfo.oLogInInfo.lAddressID) + "\r\n";
                oTask.oMember.set_Prop("TaskText", sTaskText);
            }

            // The result of glSave is not checked, so the method returns true once saving has been
            // called.
            oTask.glSave(oClientInfo);

            return true;
        }
    }
}
