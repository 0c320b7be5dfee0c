/*
 * Turns the visitor's current shopping cart into a sales order from a single portal button. bDraw
 * renders a form that posts back to the current page and carries this element's ID in
 * txtWebPortalCmd; bExecuteCmd then handles the posted form. It stores the posted comment fields
 * on the cart, checks order locks, raises a before-event, creates the order, picks the target page
 * and raises an after-event. After that it builds optional PDF and coupon documents, a task, an
 * info mail, a customer mail and a representative mail, and finally requests an archive copy and
 * writes a log entry. The two mail helpers fill a template's $Placeholder$ tokens from order,
 * address, contact, cart and condition data, let an event handler change subject, recipients and
 * body, and save the mail with the comma-joined document IDs in sDocumentID as attachments.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Base.MailTools;
using dorrador.FrontendApp.Print;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.Elements.Shop
{
    /// <summary>
    /// Portal element whose behaviour is driven by the properties that bReadProps loads into
    /// oProps, such as the target pages, mail templates, task settings and PDF options.
    /// </summary>
    public class CreateOrder : WPElement
    {
        /// <summary>
        /// Returns false without writing anything when bReadProps fails. Otherwise it appends one
        /// complete form: the submit button, the child elements and two hidden fields.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }
            string sCmdText, sFormatExt, sLink;
            DynamicObject p = oProps;
            // WPFormatButtonExt wins whenever it is set, and ClassButton is only read when it is
            // empty. When both are empty, the class attribute is left out below.
            sFormatExt = p.sProp("WPFormatButtonExt"); // CSS Attr
            if (sFormatExt.bIsNullOrEmpty()) sFormatExt = p.sProp("ClassButton"); // old CSS Class
            // The caption is the element text stored under "ButtonText"; bOnInsertNewElement seeds
            // it with a translated "Bestellen" when the element is created.
            sCmdText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonText", false);
            // Schaltflächen Text
            sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.bProp("SSL"));
            // The form posts back to the page that rendered it (sLink is built from
            // lCurrentPageID), with the SSL property deciding the kind of link gsGetPageLink
            // returns.
            osHTML.bAppend(@"<form method=""post"" action=""" + sLink + @""">");
            osHTML.bAppend(@"<input type=""submit"" value=""" + sCmdText + @"""");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sFormatExt.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sFormatExt + "\"");
            // Disabling the button before the scripted submit blocks a second click from posting
            // the order twice. Because form.submit() sends no submitter value, the element is
            // identified by the hidden txtWebPortalCmd field and not by the button.
            osHTML.bAppend(" onclick=\"this.disabled=true;this.form.submit();\" ");
            osHTML.bAppend(">");
            // Child elements are drawn inside the form, so any inputs they render are posted with
            // it; bExecuteCmd reads DescText, ReferenceText, ReferenceSign and
            // ReferenceOrderNumber from the posted form.
            bDrawChildElements(osHTML);
            // The cart ID is written from the ShoppingCartID portal parameter, but bExecuteCmd
            // does not read this field; it resolves the cart itself through
            // ShoppingCartFunctions.glGetCurrentShoppingCart.
            osHTML.bAppend(@"<input type=""hidden"" name=""txtShoppingCartID"" value=""" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartID").ToString() + @""" >");
            // The value is this element's ID, tying the post-back to this element instance.
            osHTML.bAppend(@"<input type=""hidden"" name=""txtWebPortalCmd"" value=""" + mlElementID.ToString() + @""" >");
            osHTML.bAppend(@"</form>");
            return true;
        }
        /// <summary>
        /// Returns false only when bReadProps fails. Every other path, including a lock failure, an
        /// event cancel or an order ID of 0, returns true, and the outcome is signalled through
        /// moPortalInfo.lTargetPage, sRedirectLink and oErrors.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps())
            {
                return false;
            }
            int lCartID, lTargetPage, lOrderID;
            int lPrintFormID, lSmartReportID;
            string sErrorList;
            // A result of 0 means there is no current cart. The comment fields are then skipped,
            // but the lock check and order creation below still run with cart ID 0.
            lCartID = ShoppingCartFunctions.glGetCurrentShoppingCart(moPortalInfo);
            if (lCartID != 0)
            {
                // Schreiben der Kommentar-Felder
                var sTmp = moPortalInfo.oRequest.Form["DescText"];
                // DescText goes through gbRemoveXSS before the empty check and is written with
                // gbUpdateMemo with no length cap, unlike the three reference fields below.
                StringFunctions.gbRemoveXSS(ref sTmp);
                if (sTmp.bIsNotNullOrEmpty())
                    DataMethods2.gbUpdateMemo(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "DescText", sTmp, "ShoppingCartID=" + lCartID.ToString());

                // A missing or empty form value leaves the stored column unchanged. The same
                // applies to ReferenceSign and ReferenceOrderNumber.
                sTmp = moPortalInfo.oRequest.Form["ReferenceText"];
                if (sTmp.bIsNotNullOrEmpty())
                {
                    StringFunctions.gbRemoveXSS(ref sTmp);
                    // Left(100) caps the stored text, so a 120-character entry keeps only its
                    // first 100 characters. The value is then quoted with gsStr2Sql before it goes
                    // into the update.
                    sTmp = sTmp.Left(100);
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "ReferenceText=" + DataTools.gsStr2Sql(sTmp), "ShoppingCartID=" + lCartID.ToString());
                }

                sTmp = moPortalInfo.oRequest.Form["ReferenceSign"];
                if (sTmp.bIsNotNullOrEmpty())
                {
                    StringFunctions.gbRemoveXSS(ref sTmp);
                    // ReferenceSign is capped at 30 characters.
                    sTmp = sTmp.Left(30);
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "ReferenceSign=" + DataTools.gsStr2Sql(sTmp), "ShoppingCartID=" + lCartID.ToString());
                }

                sTmp = moPortalInfo.oRequest.Form["ReferenceOrderNumber"];
                if (sTmp.bIsNotNullOrEmpty())
                {
                    StringFunctions.gbRemoveXSS(ref sTmp);
                    // ReferenceOrderNumber is also capped at 30 characters; a 45-character entry
                    // is stored as its first 30.
                    sTmp = sTmp.Left(30);
                    DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdWPShoppingCarts", "ReferenceOrderNumber=" + DataTools.gsStr2Sql(sTmp), "ShoppingCartID=" + lCartID.ToString());
                }
            }
            // gbCheckProductOrderLocks fills sErrorList through its ref parameter, so it has to
            // start empty.
            sErrorList = string.Empty;
            // When locks block the order, the messages go to the client error list and the method
            // stops before any event or order is created. The visitor only moves to TargetPageErr
            // when that property is non-zero.
            if (!ShoppingCartFunctions.gbCheckProductOrderLocks(moPortalInfo, lCartID, ref sErrorList))
            {
                moPortalInfo.oClientInfo.oErrors.bAdd(sErrorList);
                lTargetPage = oProps.lProp("TargetPageErr");
                if (lTargetPage != 0)
                    moPortalInfo.lTargetPage = lTargetPage;
                return true;
            }
            // Ereignisbehandlung beim Bestellen                    
            var po = new DynamicObject();
            // The before-event handler gets the portal context under "PortalInfo" and can veto the
            // order by setting "Cancel" on the same object.
            po.set_Prop("PortalInfo", moPortalInfo);
            SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortalElement", "CreatOrderExecute", "", po);
            // A cancel here returns before the order is created, so no document, mail or log entry
            // is produced.
            if (po.bProp("Cancel"))
            {
                // Aus dem Ereignis beendet...
                return true;
            }

            bool bCompleted;
            bCompleted = true;
            // NoFinalOrder flips the flag passed to glCreateSalesOrder from true to false.
            if (oProps.bProp("NoFinalOrder"))
                bCompleted = false;

            lOrderID = SalesOrders.glCreateSalesOrder(moPortalInfo, bCompleted);
            // An order ID of 0 marks a failed creation and selects TargetPageErr; any non-zero ID
            // selects TargetPageOK.
            if (lOrderID == 0)
                lTargetPage = oProps.lProp("TargetPageErr");
            else
            {
                lTargetPage = oProps.lProp("TargetPageOK");
                // With RedirectToTargetPage set, a full redirect link to the OK page is stored as
                // well as the target page; this only happens on success and when TargetPageOK is
                // non-zero.
                if (lTargetPage != 0 && oProps.bProp("RedirectToTargetPage"))
                {
                    moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lTargetPage);
                }
            }
            // A target page property of 0 leaves whatever target page the portal already had.
            if (lTargetPage != 0)
                moPortalInfo.lTargetPage = lTargetPage;

            // Nach dem Ereignis...
            po = new DynamicObject();
            // The after-event receives the order ID even when it is 0, so handlers can react to a
            // failed creation.
            po.set_Prop("OrderID", lOrderID);
            po.set_Prop("PortalInfo", moPortalInfo);
            SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortalElement", "CreatOrderExecute", "", po);
            // A cancel here returns after the order already exists, and skips all documents, the
            // task, the mails, the archive request and the log entry below.
            if (po.bProp("Cancel"))
            {
                // Aus dem Ereignis beendet...
                return true;
            }

            int lDocumentID;
            string sDocumentID;
            lDocumentID = 0;
            sDocumentID = "";
            // Both IDs are read regardless of AttachPDF because the archive request below also
            // receives them.
            lPrintFormID = oProps.lProp("PrintFormID");
            lSmartReportID = oProps.lProp("SmartReportID");

            // The PDF is only created for an existing order with AttachPDF set; otherwise
            // sDocumentID stays empty.
            if (lOrderID != 0 && oProps.bProp("AttachPDF"))
            {
                // A positive SmartReportID takes precedence, and PrintFormID is then passed as 0.
                // Only when SmartReportID is 0 or negative is the print form used.
                if (lSmartReportID > 0)
                {
                    lDocumentID = ToolFunctions.glCreateOrderDocument(moPortalInfo.oClientInfo, lOrderID, 0, ToolFunctions.wfEnumOrderType.wfSalesOrder, true, String.Empty, String.Empty, String.Empty, true, String.Empty, lSmartReportID);
                }
                else
                {
                    lDocumentID = ToolFunctions.glCreateOrderDocument(moPortalInfo.oClientInfo, lOrderID, lPrintFormID, ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", "", true);
                }
                // sDocumentID holds comma-separated document IDs that end up as mail attachments;
                // here it holds just the new PDF's ID, or stays empty when creation returned 0.
                if (lDocumentID != 0) sDocumentID = lDocumentID.ToString();
            }
            // PDF Vorlage des Gutscheins nach der Bestellung anlegen
            ShopFunctions.gAddSaleCouponDocuments(moPortalInfo, lCartID, ref sDocumentID);

            // A task is only created for an existing order when a user name or a positive team ID
            // is configured. Either one alone is enough.
            if (lOrderID != 0 && (!string.IsNullOrEmpty(oProps.sProp("CreateTaskUser")) || oProps.lProp("CreateTaskTeam") > 0))
            {
                mbCreateTask(moPortalInfo, lOrderID, oProps.sProp("CreateTaskUser"), oProps.lProp("CreateTaskTeam"));
            }
            // The internal info mail depends only on MailTemplateInfo being non-zero.
            if (lOrderID != 0 && oProps.lProp("MailTemplateInfo") != 0)
            {
                mbSendInfoMail(moPortalInfo, lOrderID, sDocumentID, lCartID);
            }
            // The customer mail runs when either a mail template or a mail page is configured;
            // mbSendMail can combine both.
            if (lOrderID != 0 && (oProps.lProp("MailTemplate") != 0 || oProps.lProp("MailPageID") != 0))
            {
                mbSendMail(moPortalInfo, lOrderID, sDocumentID, lCartID);
            }
            int lRepresentativeID;
            // Repräsentanten-Mail
            lRepresentativeID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "RepresentativeID", "tdSalesOrders", "OrderID=" + lOrderID.ToString());
            if (lOrderID != 0 && lRepresentativeID != 0 && (oProps.lProp("RepresentativeMailTemplate") != 0 || oProps.lProp("RepresentativeMailPageID") != 0))
            {
                // Passing the representative ID switches mbSendMail to the representative's
                // address and the Representative* properties.
                mbSendMail(moPortalInfo, lOrderID, sDocumentID, lCartID, lRepresentativeID);
            }

            int lShopID;
            lShopID = ShopFunctions.glGetCurrentShopID(moPortalInfo);

            // Bestellung als Archivversion erstellen
            SalesOrders.gbCreateSalesOrderArchiveDocumentAsync(moPortalInfo.oClientInfo, lShopID, lOrderID, lPrintFormID, lSmartReportID);

            // The log entry carries the translated text "Bestellung abgeschickt", the code 3000
            // and the order ID.
            Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bestellung abgeschickt"), 3000, lOrderID, "");
            return true;
        }

        /// <summary>
        /// Runs when the element is first added and seeds the translated default caption that bDraw
        /// later reads as "ButtonText".
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonText", "Bestellen");

            return true;
        }

        /// <summary>
        /// Builds a task that points at the new order and saves it. gbNew has to run first so that
        /// oMember exists before any property is set. The method returns true whatever glSave
        /// reports.
        /// </summary>
        private bool mbCreateTask(PortalInfo oPortalInfo, int lOrderID, string sTaskUser, int lTaskTeamID)
        {
            Task oTask = new Task();
            string sOrderDesc;
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;

            oTask.gbNew(oClientInfo);

            DynamicObject m = oTask.oMember;
            // The user name and the team are set independently, so a task can carry a user, a team
            // or both, depending on which properties were configured.
            if (!String.IsNullOrEmpty(sTaskUser))
                m.set_Prop("UserName", sTaskUser);
            if (lTaskTeamID > 0)
                m.set_Prop("TaskTeam", lTaskTeamID);
            m.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            // TaskDate and TaskDueDate are both today as DateTime values, while CreationDate is
            // stored as an SQL-formatted string of the current time.
            m.set_Prop("TaskDate", DateTime.Today);
            m.set_Prop("TaskDueDate", DateTime.Today);
            m.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            m.set_Prop("TaskType", 2);
            // For order 4711 the command is "SalesOrders;4711".
            m.set_Prop("TaskCommand", "SalesOrders;" + lOrderID.ToString());
            sOrderDesc = Entities.gsGetEntityDesc(oClientInfo, "SalesOrders", lOrderID, 3);
            // The $1 token in CreateTaskDesc is replaced by the order's entity description, and
            // the result is cut to 200 characters; with "Order $1 received" and description
            // "SO-100" the text becomes "Order SO-100 received".
            m.set_Prop("TaskDesc", (oProps.sProp("CreateTaskDesc").Replace("$1", sOrderDesc, true)).Left(200));

            oTask.glSave(oClientInfo, false, false);

            return true;
        }

        /// <summary>
        /// Builds the internal info mail from template MailTemplateInfo without a recipient object.
        /// The To list starts with MailTemplateInfoTo, and the template's own To, Cc and Bcc
        /// addresses are appended. Unlike mbSendMail, it appends a summary block unless the
        /// template contains $NoOrderValues$. Returns the result of gbSaveMail.
        /// </summary>
        private bool mbSendInfoMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, int lCartID)
        {
            // Informierenden Mails an den Verkauf senden
            FastString fsBody = new FastString();
            var sSubject = "";
            string sFrom;
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            // Mail vorbereiten 
            String sOrderNumber = "";
            String sMatchcode = "";
            String sMemoText = "";
            String sCurrUnit = "";
            int lCustomerID = 0;
            int lAddressID = 0;
            int lContactID = 0;
            decimal dcOrderSumGross;
            dcOrderSumGross = 0;
            decimal dcOrderSumNet;
            dcOrderSumNet = 0;
            Recordset rs;
            string sMailBody = "";
            // Kopfdaten

            rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,Matchcode,CustomerID,AddressID,ContactID,OrderSumGross,TaxSum,CurrUnit,MemoText", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rs.EOF)
            {
                sOrderNumber = rs["OrderNumber"].sValue;
                sMatchcode = rs["Matchcode"].sValue;
                lCustomerID = rs["CustomerID"].lValue;
                lAddressID = rs["AddressID"].lValue;
                lContactID = rs["ContactID"].lValue;
                sMemoText = rs["MemoText"].sValue;
                sCurrUnit = rs["CurrUnit"].sValue;
                dcOrderSumGross = rs["OrderSumGross"].cValue;
                // The net sum is derived from the gross sum minus the tax: gross 119.00 with tax
                // 19.00 gives 100.00.
                dcOrderSumNet = dcOrderSumGross - rs["TaxSum"].cValue;
            }

            // Returns the template body and fills sSubject through its ref parameter. sDocumentID
            // is passed by ref too, so the template call can change the attachment list.
            sMailBody = MailTools.gsGetTemplateText(oClientInfo, oProps.lProp("MailTemplateInfo"), null, ref sSubject, ref sDocumentID);
            // Positionen
            if (sMailBody.InStr(-1, "$OrderPositions$", false) != 0)
            {
                // The positions table is only built when the body contains the $OrderPositions$
                // token.
                FastString vsPos = new FastString();
                vsPos.bAppend("<table>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<tr>" + StringFunctions.vbCrLf());
                // The header captions are translated and XML-encoded like the cell values, so each
                // row has seven cells that match the seven headers.
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                vsPos.bAppend("</tr>" + StringFunctions.vbCrLf());

                // Positions are read ordered by PosIndex, so the rows follow the order's position
                // sequence.
                rs = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo,
                    "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos",
                    "OrderID=" + lOrderID.ToString(), "", "PosIndex");

                while (!rs.EOF)
                {
                    vsPos.bAppend("<tr>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                    // The last column is the sum of PriceS and DiscountS formatted with two
                    // decimals; PriceS 90 and DiscountS 10 show as 100.00.
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["PriceS"].cValue + rs["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("</tr>" + StringFunctions.vbCrLf());
                    rs.MoveNext();
                }
                vsPos.bAppend("</table>");
                // Platzhalter mit Positionen ersetzen
                sMailBody = sMailBody.Replace("$OrderPositions$", vsPos.sString);
            }

            // Kopfdaten
            sMailBody = sMailBody.Replace("$OrderNumber$", sOrderNumber, true);
            sMailBody = sMailBody.Replace("$Matchcode$", sMatchcode, true);
            sMailBody = sMailBody.Replace("$MemoText$", sMemoText, true);
            sMailBody = sMailBody.Replace("$CurrUnit$", sCurrUnit, true);
            sMailBody = sMailBody.Replace("$OrderSumGross$", DataTypeFunctions.gsFormatNumber(dcOrderSumGross, 2), true);
            sMailBody = sMailBody.Replace("$OrderSumNet$", DataTypeFunctions.gsFormatNumber(dcOrderSumNet, 2), true);

            // Adresse
            FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "Matchcode, Name1, Name2, PhoneNr, MobilePhone, EMail",
                "tdAddresses", "AddressID=" + lAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (frs.EOF)
            {
                sMailBody = sMailBody.Replace("$AddressMatchcode$", string.Empty);
                sMailBody = sMailBody.Replace("$AddressName1$", string.Empty);
                sMailBody = sMailBody.Replace("$AddressName2$", string.Empty);
                sMailBody = sMailBody.Replace("$AddressMobilePhone$", string.Empty);
                sMailBody = sMailBody.Replace("$AddressPhoneNr$", string.Empty);
                sMailBody = sMailBody.Replace("$AddressEMail$", string.Empty);
            }
            else
            {
                sMailBody = sMailBody.Replace("$AddressMatchcode$", frs[0].sValue);
                sMailBody = sMailBody.Replace("$AddressName1$", frs[1].sValue);
                sMailBody = sMailBody.Replace("$AddressName2$", frs[2].sValue);
                sMailBody = sMailBody.Replace("$AddressPhoneNr$", frs[3].sValue);
                sMailBody = sMailBody.Replace("$AddressMobilePhone$", frs[4].sValue);
                sMailBody = sMailBody.Replace("$AddressEMail$", frs[5].sValue);
            }

            // Kontakt
            frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "matchcode, firstname, lastname, phonenr, mobilephone, email",
                "tdcontacts", "contactid=" + lContactID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (frs.EOF)
            {
                sMailBody = sMailBody.Replace("$ContactMatchcode$", string.Empty);
                sMailBody = sMailBody.Replace("$ContactFirstName$", string.Empty);
                sMailBody = sMailBody.Replace("$ContactLastName$", string.Empty);
                sMailBody = sMailBody.Replace("$ContactPhoneNr$", string.Empty);
                sMailBody = sMailBody.Replace("$ContactEMail$", string.Empty);
            }
            else
            {
                sMailBody = sMailBody.Replace("$ContactMatchcode$", frs[0].sValue);
                sMailBody = sMailBody.Replace("$ContactFirstName$", frs[1].sValue);
                sMailBody = sMailBody.Replace("$ContactLastName$", frs[2].sValue);
                sMailBody = sMailBody.Replace("$ContactPhoneNr$", frs[3].sValue);
                sMailBody = sMailBody.Replace("$ContactMobilePhoner$", frs[4].sValue);
                sMailBody = sMailBody.Replace("$ContactEMail$", frs[5].sValue);
            }

            // The LEFT JOINs keep the cart row even when no shipment or payment condition matches,
            // so a row still comes back whenever the cart exists.
            FastRecordset frsCon = DataMethods.gfrsGetFastRecordset(oClientInfo,
                "S.ShipmentCondDesc," +
                    "P.ConditionDesc",
                    "tdWPShoppingCarts SC" +
                    " LEFT JOIN tdShipmentConditions S ON S.ShipmentCondName = SC.ShipmentCondition" +
                    " LEFT JOIN tdPaymentConditions P ON P.ConditionID = SC.PaymentCondition",
                    "SC.ShoppingCartID=" + lCartID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!frsCon.EOF)
            {
                sMailBody = sMailBody.Replace("$ShipmentConditionDesc$", frsCon[0].sValue);
                sMailBody = sMailBody.Replace("$PaymentConditionDesc$", frsCon[1].sValue);
            }
            else
            {
                sMailBody = sMailBody.Replace("$ShipmentConditionDesc$", string.Empty);
                sMailBody = sMailBody.Replace("$PaymentConditionDesc$", string.Empty);
            }

            // The customer number is looked up once for the body and again for the subject.
            sMailBody = sMailBody.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString()));
            // Betreff
            sSubject = sSubject.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString()));
            sSubject = sSubject.Replace("$OrderNumber$", sOrderNumber, true);
            sSubject = sSubject.Replace("$Matchcode$", sMatchcode, true);
            sSubject = sSubject.Replace("$CurrUnit$", sCurrUnit, true);
            sSubject = sSubject.Replace("$OrderSumGross$", DataTypeFunctions.gsFormatNumber(dcOrderSumGross, 2), true);
            sSubject = sSubject.Replace("$OrderSumNet$", DataTypeFunctions.gsFormatNumber(dcOrderSumNet, 2), true);

            if (sMailBody.InStr(-1, "$AdditionalText$", false) != 0)
            {
                // $AdditionalText$ is filled from the cart's DescText, which is the value
                // bExecuteCmd stored from the posted form.
                string sDescText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID.ToString());
                sMailBody = sMailBody.Replace("$AdditionalText$", sDescText, false);
            }

            // Alle AdressFelder für die Lieferanschrift holen
            var oAddress = new DynamicObject();
            // These seven delivery-address fields map to tokens such as $SAName1$ and are replaced
            // in both the body and the subject.
            var vMemberList = new string[] { "SAName1", "SAName2", "SAStreet", "SAStreet2", "SACity", "SACountry", "SAPostalCode" };
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSalesOrderAddresses", "OrderID=" + lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Without an address row oAddress stays uninitialised, and the loop still replaces
            // each token with whatever sProp returns for an unset member.
            if (!rs.EOF) DynamicObjectTools.gbInit(oAddress, rs);
            for (int i = 0; i <= BasicFunctions.UBound(vMemberList); ++i)
            {
                sMailBody = sMailBody.Replace("$" + vMemberList[i] + "$", oAddress.sProp(vMemberList[i]), true);
                sSubject = sSubject.Replace("$" + vMemberList[i] + "$", oAddress.sProp(vMemberList[i]), true);
            }

            //Kein Satz Bestellwerte
            if (sMailBody.InStr(-1, "$NoOrderValues$", false) != 0)
            {
                sMailBody = sMailBody.Replace("$NoOrderValues$", "", false);
                fsBody.bAppend(sMailBody);
            }
            else
            {
                // Without the marker, the body is followed by translated lines for the order
                // number, the customer, and the net and gross sums with two decimals and the
                // currency unit.
                fsBody.bAppend(sMailBody);
                fsBody.bAppend("<br><br>");
                fsBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Belegnummer") + ": " + sOrderNumber + "<br>");
                fsBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Kunde") + ": " + sMatchcode + "<br>");
                fsBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (netto)") + ": " + DataTypeFunctions.gsFormatNumber(dcOrderSumNet, 2) + " " + sCurrUnit + "<br>");
                fsBody.bAppend(Dictionary.gsTranslate(oClientInfo, "Betrag (brutto)") + ": " + DataTypeFunctions.gsFormatNumber(dcOrderSumGross, 2) + " " + sCurrUnit + "<br>");
                fsBody.bAppend("<br><br>");
            }

            Collection StandardReceiverCollection;
            Collection ccReceiverCollection;
            Collection bccReceiverCollection;
            string sToAdresses;
            string sCcAdresses;
            string sBccAdresses;

            // The To list starts as the configured MailTemplateInfoTo text, or empty when it is
            // unset.
            if (oProps.sProp("MailTemplateInfoTo") != "")
            {
                sToAdresses = oProps.sProp("MailTemplateInfoTo");
            }
            else
            {
                sToAdresses = "";
            }
            sCcAdresses = "";
            sBccAdresses = "";
            StandardReceiverCollection = new Collection();
            ccReceiverCollection = new Collection();
            bccReceiverCollection = new Collection();

            // Fills the three collections with the template's own To, Cc and Bcc addresses, which
            // are appended to the lists below.
            MailTools.gbGetTemplateAdresses(oClientInfo, oProps.lProp("MailTemplateInfo"), ref StandardReceiverCollection, ref ccReceiverCollection, ref bccReceiverCollection);

            foreach (EMailAddress recEMail in StandardReceiverCollection)
            {
                // A ";" is only added when the list already holds something, so "a@x" plus
                // template address "b@y" gives "a@x;b@y", and an empty start gives just "b@y".
                if (sToAdresses.bIsNotNullOrEmpty())
                    sToAdresses = sToAdresses + ";";
                sToAdresses = sToAdresses + recEMail.sAddress;
            }
            foreach (EMailAddress recEMail in ccReceiverCollection)
            {
                if (sCcAdresses.bIsNotNullOrEmpty())
                    sCcAdresses = sCcAdresses + ";";
                sCcAdresses = sCcAdresses + recEMail.sAddress;
            }

            foreach (EMailAddress recEMail in bccReceiverCollection)
            {
                if (sBccAdresses.bIsNotNullOrEmpty())
                    sBccAdresses = sBccAdresses + ";";
                sBccAdresses = sBccAdresses + recEMail.sAddress;
            }

            // The sender falls back in three steps: the template's MailTemplateFrom, then the
            // order address's EMail, then the system default sender.
            sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.lProp("MailTemplateInfo"));
            if (sFrom.bIsNullOrEmpty())
                sFrom = DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses", "AddressID=" + lAddressID.ToString());
            if (sFrom.bIsNullOrEmpty())
                sFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

            bool bRet;
            int lMessageID = 0;
            int lMessageAttachmentID = 0;

            // The SendInfoMail before-event gets the finished body, subject and recipient lists
            // and can change them; its values are read back below, and a Cancel flag is not
            // checked.
            var op = new DynamicObject();
            op.set_Prop("AddressID", lAddressID);
            op.set_Prop("ContactID", lContactID);
            op.set_Prop("MailTemplateID", oProps.lProp("MailTemplateInfo"));
            op.set_Prop("MailBody", fsBody.sString);
            op.set_Prop("MailSubject", sSubject);
            op.set_Prop("PortalInfo", moPortalInfo);
            op.set_Prop("TO", sToAdresses);
            op.set_Prop("CC", sCcAdresses);
            op.set_Prop("BCC", sBccAdresses);
            op.set_Prop("OrderID", lOrderID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "SendInfoMail", "", op);
            sSubject = op.sProp("MailSubject");
            sToAdresses = op.sProp("TO");
            sCcAdresses = op.sProp("CC");
            sBccAdresses = op.sProp("BCC");
            // The body is cleared and refilled so that any change a handler made to MailBody is
            // what gets saved.
            fsBody.bClear();
            fsBody.bAppend(op.sProp("MailBody"));
            // The contact description, type, topic and result are passed empty, and sDocumentID
            // supplies the attachments.
            bRet = MailTools.gbSaveMail(oClientInfo, ref lMessageID, ref lMessageAttachmentID, sFrom, sToAdresses, sCcAdresses, sBccAdresses, sSubject, fsBody.sString, 0, true, "", "", "", "", sDocumentID);

            return bRet;
        }

        /// <summary>
        /// Sends the customer mail when lMailToRepresentativeID is 0 and the representative mail
        /// otherwise. The body is the rendered mail page, if one is set, followed by the filled
        /// template text, if one is set. Returns the result of gbSaveMail.
        /// </summary>
        private bool mbSendMail(PortalInfo oPortalInfo, int lOrderID, string sDocumentID, int lCartID, int lMailToRepresentativeID = 0)
        {
            var fsBody = new FastString();
            var sMailDesc = "";
            var sSubject = "";
            string sFrom = "";
            var oRecipient = new EMailAddress();
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            int lMailTemplateID;
            int lMailPageID;
            Recordset rs;

            Collection StandardReceiverCollection;
            Collection CcReceiverCollection;
            Collection BccReceiverCollection;
            string sToAdresses;
            string sCcAdresses;
            string sBccAdresses;
            sToAdresses = "";
            sCcAdresses = "";
            sBccAdresses = "";
            StandardReceiverCollection = new Collection();
            CcReceiverCollection = new Collection();
            BccReceiverCollection = new Collection();
            string sContactDesc;
            string sContactType;
            string sContactResult;
            string sContactTopic;

            sContactDesc = "";
            sContactType = "";
            sContactResult = "";
            sContactTopic = "";

            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSalesOrders", "OrderID=" + lOrderID.ToString());
            int lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdSalesOrders", "OrderID=" + lOrderID.ToString());
            int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdSalesOrders", "OrderID=" + lOrderID.ToString());
            // When the order has no contact, the logged-in portal contact is used for both the
            // recipient and the contact placeholders.
            if (lContactID == 0) lContactID = moPortalInfo.oLogInInfo.lContactID;
            if (lMailToRepresentativeID == 0)
            {
                oRecipient.lAddressID = lAddressID;
                oRecipient.lContactID = lContactID;
                lMailTemplateID = this.oProps.lProp("MailTemplate");
                lMailPageID = this.oProps.lProp("MailPageID");
            }
            else // Mail to representative
            {
                // For a representative, only the recipient's address ID is set from
                // tdRepresentatives, and the template and page come from the Representative*
                // properties.
                oRecipient.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdRepresentatives", "RepresentativeID=" + lMailToRepresentativeID.ToString());
                lMailTemplateID = oProps.lProp("RepresentativeMailTemplate");
                lMailPageID = oProps.lProp("RepresentativeMailPageID");
            }

            // Both calls run after the recipient IDs are set, and oRecipient.sAddress is read
            // after them to build the To list.
            oRecipient.SetEMail(oClientInfo);
            oRecipient.SetEMailAlias(oClientInfo);
            if (lMailPageID != 0)
            {
                // The portal's document type is switched to "4t" only while the mail page is drawn
                // and is restored right after, so the outer request keeps its own type.
                string sOldDocType = oPortalInfo.sDocType;
                oPortalInfo.sDocType = "4t"; // Für blanke Ausgaben wie XML

                var oWPPage = new WPPage();
                oWPPage.bInit(oPortalInfo, lMailPageID);
                // The page is drawn in external mode straight into fsBody, so its output comes
                // before any template text appended later.
                oWPPage.bExternalMode = true;
                oWPPage.bDraw(fsBody);
                oPortalInfo.sDocType = sOldDocType;
            }

            // Absender und Adressaten metnemne
            sToAdresses = oRecipient.sAddress.Replace(";", ",");

            if (lMailTemplateID != 0)
            {
                // Unlike the info mail, the template receives the recipient object, and it may
                // change sSubject and the attachment list sDocumentID through ref.
                sMailDesc = MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID, oRecipient, ref sSubject, ref sDocumentID);
                // Kopfdaten
                rs = DataMethods.grsGetDBRecordset(oClientInfo,
                    "OrderNumber,Matchcode,CustomerID,AddressID,OrderSumGross,TaxSum,CurrUnit,ReferenceText", "tdSalesOrders",
                    "OrderID=" + lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!rs.EOF)
                {
                    // ReferenceText is available here in addition to the header tokens used by the
                    // info mail; the net sum is OrderSumGross minus TaxSum, as in mbSendInfoMail.
                    sMailDesc = sMailDesc.Replace("$OrderNumber$", rs["OrderNumber"].sValue, true);
                    sMailDesc = sMailDesc.Replace("$ReferenceText$", rs["ReferenceText"].sValue, true);
                    sMailDesc = sMailDesc.Replace("$Matchcode$", rs["Matchcode"].sValue, true);
                    sMailDesc = sMailDesc.Replace("$CurrUnit$", rs["CurrUnit"].sValue, true);
                    sMailDesc = sMailDesc.Replace("$OrderSumGross$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue, 2), true);
                    sMailDesc = sMailDesc.Replace("$OrderSumNet$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue - rs["TaxSum"].cValue, 2), true);

                    sSubject = sSubject.Replace("$OrderNumber$", rs["OrderNumber"].sValue, true);
                    sSubject = sSubject.Replace("$ReferenceText$", rs["ReferenceText"].sValue, true);
                    sSubject = sSubject.Replace("$Matchcode$", rs["Matchcode"].sValue, true);
                    sSubject = sSubject.Replace("$CurrUnit$", rs["CurrUnit"].sValue, true);
                    sSubject = sSubject.Replace("$OrderSumGross$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue, 2), true);
                    sSubject = sSubject.Replace("$OrderSumNet$", DataTypeFunctions.gsFormatNumber(rs["OrderSumGross"].cValue - rs["TaxSum"].cValue, 2), true);
                }
                // This uses the same cart-to-condition LEFT JOIN as the info mail, so the two
                // tokens are filled or blanked the same way.
                FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo,
                    "S.ShipmentCondDesc," +
                    "P.ConditionDesc",
                    "tdWPShoppingCarts SC" +
                    " LEFT JOIN tdShipmentConditions S ON S.ShipmentCondName = SC.ShipmentCondition" +
                    " LEFT JOIN tdPaymentConditions P ON P.ConditionID = SC.PaymentCondition",
                    "SC.ShoppingCartID=" + lCartID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!frs.EOF)
                {
                    sMailDesc = sMailDesc.Replace("$ShipmentConditionDesc$", frs[0].sValue);
                    sMailDesc = sMailDesc.Replace("$PaymentConditionDesc$", frs[1].sValue);
                }
                else
                {
                    sMailDesc = sMailDesc.Replace("$ShipmentConditionDesc$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$PaymentConditionDesc$", string.Empty);
                }

                // Adresse
                frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "Matchcode, Name1, Name2, PhoneNr, MobilePhone, EMail",
                           "tdAddresses", "AddressID=" + lAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (frs.EOF)
                {
                    sMailDesc = sMailDesc.Replace("$AddressMatchcode$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$AddressName1$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$AddressName2$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$AddressMobilePhone$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$AddressPhoneNr$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$AddressEMail$", string.Empty);
                }
                else
                {
                    sMailDesc = sMailDesc.Replace("$AddressMatchcode$", frs[0].sValue);
                    sMailDesc = sMailDesc.Replace("$AddressName1$", frs[1].sValue);
                    sMailDesc = sMailDesc.Replace("$AddressName2$", frs[2].sValue);
                    sMailDesc = sMailDesc.Replace("$AddressPhoneNr$", frs[3].sValue);
                    sMailDesc = sMailDesc.Replace("$AddressMobilePhone$", frs[4].sValue);
                    sMailDesc = sMailDesc.Replace("$AddressEMail$", frs[5].sValue);
                }

                // Kontakt
                frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "matchcode, firstname, lastname, phonenr, mobilephone, email",
                            "tdcontacts", "contactID=" + lContactID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (frs.EOF)
                {
                    sMailDesc = sMailDesc.Replace("$ContactMatchcode$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$ContactFirstName$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$ContactLastName$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$ContactPhoneNr$", string.Empty);
                    sMailDesc = sMailDesc.Replace("$ContactEMail$", string.Empty);
                }
                else
                {
                    sMailDesc = sMailDesc.Replace("$ContactMatchcode$", frs[0].sValue);
                    sMailDesc = sMailDesc.Replace("$ContactFirstName$", frs[1].sValue);
                    sMailDesc = sMailDesc.Replace("$ContactLastName$", frs[2].sValue);
                    sMailDesc = sMailDesc.Replace("$ContactPhoneNr$", frs[3].sValue);
                    sMailDesc = sMailDesc.Replace("$ContactMobilePhoner$", frs[4].sValue);
                    sMailDesc = sMailDesc.Replace("$ContactEMail$", frs[5].sValue);
                }

                // The customer number comes from the order's CustomerID and is looked up once for
                // the body and again for the subject.
                sMailDesc = sMailDesc.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString()));
                sSubject = sSubject.Replace("$CustomerNumber$", DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString()));

                //Kein Satz Bestellwerte
                if (sMailDesc.InStr(-1, "$NoOrderValues$", false) != 0)
                    sMailDesc = sMailDesc.Replace("$NoOrderValues$", "", false);

                // Positionen
                if (sMailDesc.InStr(-1, "$OrderPositions$", false) != 0)
                {
                    FastString vsPos = new FastString();
                    vsPos.bAppend("<table>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<tr>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Pos")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Artikelnr.")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "E-Preis")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "G-Preis")) + "</td>" + StringFunctions.vbCrLf());
                    vsPos.bAppend("</tr>" + StringFunctions.vbCrLf());

                    // Positions are read in PosIndex order and rendered into the same seven-column
                    // table as in the info mail.
                    rs = DataMethods.grsGetDBRecordset(oClientInfo,
                        "PosNumber,ProductNumber,Name1,Quantity,Unit,Price,PriceS,DiscountS", "tdSalesOrderPos",
                        "OrderID=" + lOrderID.ToString(), "", "PosIndex", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    while (!rs.EOF)
                    {
                        vsPos.bAppend("<tr>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["PosNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["ProductNumber"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(rs["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["Price"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(rs["PriceS"].cValue + rs["DiscountS"].cValue, 2)) + "</td>" + StringFunctions.vbCrLf());
                        vsPos.bAppend("</tr>" + StringFunctions.vbCrLf());
                        rs.MoveNext();
                    }
                    vsPos.bAppend("</table>");
                    // Platzhalter mit Positionen ersetzen
                    sMailDesc = sMailDesc.Replace("$OrderPositions$", vsPos.sString);
                }

                if (sMailDesc.InStr(-1, "$AdditionalText$", false) != 0)
                {
                    // $AdditionalText$ is filled from the DescText saved on the cart.
                    string sDescText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DescText", "tdWPShoppingCarts", "ShoppingCartID=" + lCartID.ToString());
                    sMailDesc = sMailDesc.Replace("$AdditionalText$", sDescText, false);
                }
                // The CreateOrderMail before-event can change the subject, recipients and body;
                // the changed body is appended after any page output already in fsBody.
                var op = new DynamicObject();
                op.set_Prop("AddressID", oRecipient.lAddressID);
                op.set_Prop("ContactID", oRecipient.lContactID);
                op.set_Prop("MailTemplateID", lMailTemplateID);
                op.set_Prop("MailBody", sMailDesc);
                op.set_Prop("MailSubject", sSubject);
                op.set_Prop("PortalInfo", moPortalInfo);
                op.set_Prop("TO", sToAdresses);
                op.set_Prop("CC", sCcAdresses);
                op.set_Prop("BCC", sBccAdresses);
                op.set_Prop("OrderID", lOrderID);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "CreateOrderMail", "", op);

                sSubject = op.sProp("MailSubject");
                sToAdresses = op.sProp("TO");
                sCcAdresses = op.sProp("CC");
                sBccAdresses = op.sProp("BCC");
                fsBody.bAppend(op.sProp("MailBody"));
            }

            // The template's own To, Cc and Bcc addresses are appended to the lists, which may
            // already hold the recipient and any event changes, joined with ";".
            if (lMailTemplateID != 0)
            {
                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref StandardReceiverCollection, ref CcReceiverCollection, ref BccReceiverCollection);

                foreach (EMailAddress recEMail in StandardReceiverCollection)
                {
                    if (sToAdresses.bIsNotNullOrEmpty())
                        sToAdresses = sToAdresses + ";";
                    sToAdresses = sToAdresses + recEMail.sAddress;
                }
                foreach (EMailAddress recEMail in CcReceiverCollection)
                {
                    if (sCcAdresses.bIsNotNullOrEmpty())
                        sCcAdresses = sCcAdresses + ";";
                    sCcAdresses = sCcAdresses + recEMail.sAddress;
                }
                foreach (EMailAddress recEMail in BccReceiverCollection)
                {
                    if (sBccAdresses.bIsNotNullOrEmpty())
                        sBccAdresses = sBccAdresses + ";";
                    sBccAdresses = sBccAdresses + recEMail.sAddress;
                }

                // The sender is taken from the template and overrides nothing else; with no
                // template, sFrom stays empty and the default sender below applies.
                sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString());
            }
            // The system default sender is used when there is no template or its MailTemplateFrom
            // is empty.
            if (sFrom.bIsNullOrEmpty())
                sFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

            // Dokumentenreferenzen
            if (lMailTemplateID != 0)
            {
                Recordset rs1;
                String sLanguage;
                String sDocRefs;
                sLanguage = oPortalInfo.sLanguage;
                sDocRefs = "";
                // Loads the documents referenced by the template with TypeID=24 together with each
                // document's ShowLanguage.
                rs1 = DataMethods.grsGetDBRecordset(oClientInfo,
                    "tdDocumentReferences.DocumentID,ShowLanguage", "tdDocumentReferences inner join tdDocuments on tdDocumentReferences.DocumentID =" +
                    " tdDocuments.DocumentID", "TypeID=24 and ReferenceID=" + lMailTemplateID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!rs1.EOF)
                {
                    // A document is attached when its ShowLanguage equals the portal language or
                    // is empty; documents for other languages are skipped.
                    if (sLanguage == rs1["ShowLanguage"].sValue || rs1["ShowLanguage"].sValue.bIsNullOrEmpty())
                    {
                        if (sDocRefs.bIsNotNullOrEmpty())
                            sDocRefs = sDocRefs + ",";
                        sDocRefs = sDocRefs + rs1["DocumentID"].sValue;
                    }
                    rs1.MoveNext();
                }
                if (sDocRefs.bIsNotNullOrEmpty())
                    sDocumentID = sDocumentID + "," + sDocRefs;
            }
            // Mailversand
            bool bRet3;
            int lMessageID = 0;
            int lMessageAttachmentID = 0;

            // The contact fields are read from the template and only filled when CreateContact is
            // set; otherwise they stay empty.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType", "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString());
            if (!rs.EOF)
            {
                if (rs["CreateContact"].bValue)
                {
                    sContactDesc = rs["ContactDesc"].sValue;
                    sContactType = rs["ContactType"].sValue;
                    sContactResult = rs["ContactResult"].sValue;
                    sContactTopic = rs["ContactTopic"].sValue;
                }
            }
            // The contact values are passed in the order description, type, topic, result,
            // followed by the attachment list.
            bRet3 = MailTools.gbSaveMail(oClientInfo, ref lMessageID, ref lMessageAttachmentID, sFrom, sToAdresses, sCcAdresses, sBccAdresses, sSubject, fsBody.sString, 0,
                true, sContactDesc, sContactType, sContactTopic, sContactResult, sDocumentID);

            // The result of gbSaveMail is returned; bExecuteCmd does not use it.
            return bRet3;
        }
    }
}
