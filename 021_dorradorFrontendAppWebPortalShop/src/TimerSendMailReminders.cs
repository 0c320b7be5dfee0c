/*
 * Sends reminder e-mails for shopping carts that hold items but have no order, driven by the rows
 * of tdWPMailReminders, each time the host raises the before-event on this ISysEvents2 handler.
 * OnBefore reads two general properties and calls mbSendMailReminders. That method blocks
 * overlapping runs with a tick-count general property, then queries the matching carts for each
 * active reminder and passes each cart to mbSendMailReminderMail. The send method fills the
 * reminder's mail template with cart data, lets other handlers change the mail through a WebPortal
 * before-event, saves it through MailTools and records the cart in tdWPMailReminderMails. That
 * record keeps a cart from being picked again for the same reminder, and msGetMailLanguage picks
 * the language that decides which template documents are attached.
 */
#region Includes

using System;
using System.Collections.Generic;

using dorrador.Sys;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Email;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;

using dorrador.TalsaLor;
using dorrador.TalsaLor.Base;
using dorrador.TalsaLor.Base.MailTools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

#endregion

namespace dorrador.FrontendApp.WebPortal.Shop
{
    /// <summary>
    /// Only OnBefore does work; OnAfter and OnInfo are empty, and bCancel and sMsg are never set,
    /// so errors show up only in the system event log and the client's error list.
    /// </summary>
    public class TimerSendMailReminders : ISysEvents2
    {
        #region Private Const Fields
        /// <summary>
        /// Name of the general property that holds DateTime.Now.Ticks while a pass runs and an
        /// empty string once it ends; mbSendMailReminders reads it to skip a pass when another one
        /// started less than 15 minutes ago.
        /// </summary>
        private const string msIsInProcessFlag = "TimerServiceMailReminder_Ticks";
        #endregion

        #region Impl. ISysEvents
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        /// <summary>
        /// The event arguments are ignored; every call runs a full pass over all active reminders.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // By default each reminder mails at most 10 carts per pass, with a 50 millisecond
            // pause after each mail; a value of 0 or less removes the cap or the pause.
            int iMaxAmountOfMails = GeneralProperties.glGetGeneralProperty(oClientInfo, "TimerServiceMailReminder_MaxAmountOfMails", 10);
            int iSleepBetweenMails = GeneralProperties.glGetGeneralProperty(oClientInfo, "TimerServiceMailReminder_SleepBetweenMails", 50);

            mbSendMailReminders(oClientInfo, iMaxAmountOfMails, iSleepBetweenMails);
        }


        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Sendet die hinterlegten Mailvorlagen an die Adressen, welche in Mail-Erinnerungen gefundet werden
        /// </summary>
        private bool mbSendMailReminders(ClientInfo oClientInfo, Int32 lMaxAmountOfMails = 0, Int32 lSleepBetweenMails = 0)
        {
            // The flag is parsed as a tick count; an empty or whitespace value leaves
            // DateTime.MinValue, so the 15-minute test below passes at once.
            string sIsInProcessFlag = GeneralProperties.gsGetGeneralProperty(oClientInfo, msIsInProcessFlag);
            DateTime dtInProcess = DateTime.MinValue;

            if (!string.IsNullOrWhiteSpace(sIsInProcessFlag))
                dtInProcess = new DateTime(Convert.ToInt64(sIsInProcessFlag));

            // Example: a flag written at 10:00 blocks new passes until 10:15. After that a new
            // pass starts anyway, so a pass that ended without clearing the flag holds reminders
            // back for at most 15 minutes.
            if (dtInProcess.AddMinutes(15) < DateTime.Now)
            {
                // The flag is written before any query, so a second trigger that arrives during
                // this pass sees a recent time and returns without sending.
                GeneralProperties.gbSetGeneralProperty(oClientInfo, msIsInProcessFlag, DateTime.Now.Ticks);
                try
                {
                    // Selects reminders that are active, have AutomaticMailingActive equal to -1,
                    // and carry a template, a positive delay value and type, a cart type and a
                    // start date. Rows that lack any of these never reach the loop.
                    string sClause = string.Empty;
                    sClause = DataTools.gsClauseAnd(sClause, "InActive=0");
                    sClause = DataTools.gsClauseAnd(sClause, "AutomaticMailingActive=-1");
                    sClause = DataTools.gsClauseAnd(sClause, "ISNULL(MailTemplateID,0)<>0");
                    sClause = DataTools.gsClauseAnd(sClause, "ISNULL(DelayValue,0)>0");
                    sClause = DataTools.gsClauseAnd(sClause, "ISNULL(DelayType,0)>0");
                    sClause = DataTools.gsClauseAnd(sClause, "ISNULL(ShoppingCartTypeID,0)<>0");
                    sClause = DataTools.gsClauseAnd(sClause, "DateFrom IS NOT NULL");

                    Recordset rsMailReminders = DataMethods.grsGetDBRecordset(oClientInfo, "MailReminderID, MailTemplateID, ShoppingCartTypeID, DateFrom, DelayValue, DelayType, AutomaticMailingTestAddressID, PortalID",
                        "tdWPMailReminders", sClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    while (!rsMailReminders.EOF)
                    {
                        // A reminder whose template row no longer exists in tdMailTemplates is
                        // skipped without a message.
                        if (DataMethods.gbDBExists(oClientInfo, "MailTemplateID", "tdMailTemplates", "MailTemplateID=" + rsMailReminders["MailTemplateID"].lValue.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            int lMailReminderID = rsMailReminders["MailReminderID"].lValue;
                            string sClauseSalesmen = string.Empty;

                            // Base cart conditions: the cart belongs to an address, the address or
                            // its contact has a non-empty e-mail, it has neither order date nor
                            // order ID, it matches the reminder's cart type and portal, and it was
                            // created on or after the reminder's DateFrom.
                            sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "sc.AddressID>0");
                            sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "(LEN(a.EMail)>0 OR LEN(c.EMail)>0)");
                            sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "sc.OrderDate IS NULL AND sc.OrderID IS NULL");
                            sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "sc.CartType=" + rsMailReminders["ShoppingCartTypeID"].lValue.ToString());
                            sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "sc.CreationDate>=" + DataTools.gsDate2Sql(rsMailReminders["DateFrom"].dtValue));
                            sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "sc.PortalID=" + rsMailReminders["PortalID"].lValue.ToString());

                            int lDelayValue = rsMailReminders["DelayValue"].lValue;
                            int lDelayType = rsMailReminders["DelayType"].lValue;
                            string sInterval = string.Empty;

                            // Maps DelayType to a SQL Server DATEADD unit: 1 is minutes, 2 hours,
                            // 3 days. Any other value leaves sInterval empty, and the check below
                            // then skips the reminder completely.
                            switch (lDelayType)
                            {
                                case 1:
                                    sInterval = "mi";
                                    break;

                                case 2:
                                    sInterval = "hh";
                                    break;

                                case 3:
                                    sInterval = "dd";
                                    break;
                            }

                            if (sInterval.Length > 0 && lDelayValue > 0)
                            {
                                // The cart must hold at least one position with FixedPos=0, so a
                                // cart with only fixed positions gets no reminder.
                                sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "(SELECT COUNT(PosID) FROM tdWPShoppingCartPos WHERE ShoppingCartID=sc.ShoppingCartID AND FixedPos=0)>0");
                                // The delay counts from the newest position's CreationDate, not
                                // from the creation of the cart. Example: DelayType 2 with
                                // DelayValue 3 gives DATEADD(hh, 3, ...), so a cart whose last
                                // item was added at 09:00 qualifies just after 12:00. Adding
                                // another item restarts the wait.
                                sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "GETDATE()>DATEADD(" + sInterval + ", " + lDelayValue.ToString() + ", (SELECT MAX(CreationDate) FROM tdWPShoppingCartPos WHERE ShoppingCartID=sc.ShoppingCartID))");

                                // When the reminder has a test address, only carts of that address
                                // are considered.
                                if (rsMailReminders["AutomaticMailingTestAddressID"].lValue > 0)
                                    sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "sc.AddressID=" + rsMailReminders["AutomaticMailingTestAddressID"].lValue.ToString());

                                // Excludes carts already recorded for this reminder.
                                // mbSendMailReminderMail writes that record after every attempt,
                                // whether the save succeeded or not, so a cart is not selected
                                // again for this reminder in later passes.
                                sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "NOT EXISTS(SELECT MailReminderMailID FROM tdWPMailReminderMails WHERE MailReminderID=" + lMailReminderID.ToString() + " AND ShoppingCartID=sc.ShoppingCartID)");
                                // Opt-out check: when the cart has a contact, the contact's
                                // NoMailReminders flag decides, and otherwise the address's flag
                                // decides. For carts without a contact the LEFT JOIN leaves
                                // c.ContactID null, and ISNULL turns that into 0.
                                sClauseSalesmen = DataTools.gsClauseAnd(sClauseSalesmen, "((ISNULL(c.ContactID,0)=0 AND a.NoMailReminders=0) OR (ISNULL(c.ContactID,0)>0 AND c.NoMailReminders=0))");

                                string sFields = "sc.ShoppingCartID";

                                // The TOP limit applies to each reminder, not to the whole pass.
                                // Example: with the default of 10 and three matching reminders, up
                                // to 30 mails can go out in one pass. Carts beyond the limit stay
                                // eligible for later passes.
                                if (lMaxAmountOfMails > 0)
                                    sFields = "TOP " + lMaxAmountOfMails.ToString() + " " + sFields;

                                string sTables = "tdWPShoppingCarts sc INNER JOIN tdAddresses a ON a.AddressID=sc.AddressID LEFT JOIN tdContacts c ON c.ContactID=sc.ContactID";

                                Recordset rsShoppingCarts = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables,
                                        sClauseSalesmen, "", "sc.CreationDate", PublicEnums.wfEnumDataSources.wfDataSourceClient
                                        );

                                while (!rsShoppingCarts.EOF)
                                {
                                    // The return value is ignored; a failed save is still recorded
                                    // inside the call, and the loop moves on.
                                    mbSendMailReminderMail(oClientInfo, lMailReminderID, rsMailReminders["MailTemplateID"].lValue, rsShoppingCarts["ShoppingCartID"].lValue);

                                    // Thread.Sleep blocks the calling thread, so a pass over n
                                    // carts takes at least n times this many milliseconds.
                                    if (lSleepBetweenMails > 0)
                                        System.Threading.Thread.Sleep(lSleepBetweenMails);

                                    rsShoppingCarts.MoveNext();
                                }
                            }
                        }

                        rsMailReminders.MoveNext();
                    }
                }
                catch (Exception rEx)
                {
                    // Any exception ends the rest of the pass, remaining reminders included. The
                    // message with its stack trace goes to the system event log and the client's
                    // error collection, and nothing is rethrown.
                    string sMsg = "Fehler Timerservice MailReminders: " + rEx.Message + " " + rEx.StackTrace.ToString();

                    oClientInfo.LogSysEvent(sMsg);
                    oClientInfo.oErrors.bAdd(sMsg);
                }

                // The flag is cleared after the try/catch, so the next trigger can start a pass at
                // once, whether this one finished or failed.
                GeneralProperties.gbSetGeneralProperty(oClientInfo, msIsInProcessFlag, "");
            }

            // Returns true in every case, also when the pass was skipped because another one was
            // running.
            return true;
        }

        /// <summary>
        /// Builds and saves one reminder mail for one cart and records the pair in
        /// tdWPMailReminderMails. It returns false if any ID is zero and true without sending if
        /// the pair is already recorded; otherwise it returns the result of MailTools.gbSaveMail.
        /// </summary>
        private bool mbSendMailReminderMail(ClientInfo oClientInfo, int lMailReminderID, int lMailTemplateID, int lShoppingCartID)
        {
            if (lMailReminderID == 0 ||
                lMailTemplateID == 0 ||
                lShoppingCartID == 0) return false;

            // Repeats the NOT EXISTS test of the cart query, so a call for an already recorded
            // pair returns before any mail is built.
            if (DataMethods.gbDBExists(oClientInfo, "MailReminderMailID", "tdWPMailReminderMails", "MailReminderID=" + lMailReminderID.ToString() + " AND ShoppingCartID=" + lShoppingCartID.ToString()))
                return true;

            FastString oMailBody = new FastString();
            string sMailSubject = "";
            string sFrom = "";
            EMailAddress oMailAddressTo = new EMailAddress();
            Recordset rs;
            string sAddMailables = string.Empty;

            // The cart's address and contact set the main recipient.
            int lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());
            int lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdWPShoppingCarts", "ShoppingCartID=" + lShoppingCartID.ToString());

            string sLanguage = msGetMailLanguage(oClientInfo, oMailAddressTo);

            /// TO,CC,BCC
            string sTo = "";
            string sCC = "";
            string sBCC = "";


            // After the IDs are set, SetEMail and SetEMailAlias are called on the recipient
            // object. Its sAddress becomes the To list, with each semicolon replaced by a comma.
            oMailAddressTo.lAddressID = lAddressID;
            oMailAddressTo.lContactID = lContactID;
            oMailAddressTo.SetEMail(oClientInfo);
            oMailAddressTo.SetEMailAlias(oClientInfo);
            sTo = StringFunctions.Replace(oMailAddressTo.sAddress, ";", ",", true);

            if (lMailTemplateID != 0)
            {
                /// lMailTemplateID!=0
                string sTo2 = "";
                // gsGetTemplateText returns the template body and fills the subject by reference;
                // the placeholders in both are replaced below from the cart row.
                string sMailBody = MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID, oMailAddressTo, ref sMailSubject, ref sTo2);

                // Reads one row with the cart's totals, texts, type description, the customer's
                // currency unit and the names of the address and contact. The LEFT JOINs keep the
                // row when the type, contact or customer row is missing.
                rs = DataMethods.grsGetDBRecordset(oClientInfo,
                    "sct.TypeDesc AS ShoppingCartTypeDesc, sc.TaxSum, sc.CartSumNet, sc.CartSumGross, sc.ShipmentCost, sc.TaxSum2, sc.CartSumNet2, sc.CartSumGross2, " +
                    "sc.WeightS, sc.DescText, sc.ReferenceText, sc.ReferenceSign, sc.ReferenceOrderNumber, c2.CurrencyUnit AS CurrUnit, a.Name1, a.Name2, c.FirstName, c.LastName",
                    "tdWPShoppingCarts sc LEFT JOIN tdWPShoppingCartTypes sct ON sct.TypeID=sc.CartType " +
                    "LEFT JOIN tdAddresses a ON a.AddressID=sc.AddressID " +
                    "LEFT JOIN tdContacts c ON c.ContactID=sc.ContactID " +
                    "LEFT JOIN tdCustomers c2 ON c2.AddressID=a.AddressID",
                    "sc.ShoppingCartID=" + lShoppingCartID.ToString()
                    );

                if (!rs.EOF)
                {
                    /// Kontaktperson ersetzen
                    string sLastName = rs["LastName"].sValue;
                    // Name fallback: for a cart without a contact, or a contact without a last
                    // name, the address's Name1 fills $LastName$, and likewise Name2 fills
                    // $FirstName$ when the first name is empty.
                    if (sLastName.Length == 0)
                        sLastName = rs["Name1"].sValue;

                    string sFirstName = rs["FirstName"].sValue;
                    if (sFirstName.Length == 0)
                        sFirstName = rs["Name2"].sValue;

                    // Amounts are formatted with two decimals. The subject gets the same
                    // placeholders as the body, except $Name1$ and $Name2$, which only the body
                    // replaces.
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$ShoppingCartTypeDesc$", rs["ShoppingCartTypeDesc"].sValue);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$TaxSum$", DataTypeFunctions.gsFormatNumber(rs["TaxSum"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CartSumNet$", DataTypeFunctions.gsFormatNumber(rs["CartSumNet"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CartSumGross$", DataTypeFunctions.gsFormatNumber(rs["CartSumGross"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$ShipmentCost$", DataTypeFunctions.gsFormatNumber(rs["ShipmentCost"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$TaxSum2$", DataTypeFunctions.gsFormatNumber(rs["TaxSum2"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CartSumNet2$", DataTypeFunctions.gsFormatNumber(rs["CartSumNet2"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CartSumGross2$", DataTypeFunctions.gsFormatNumber(rs["CartSumGross2"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$WeightS$", DataTypeFunctions.gsFormatNumber(rs["WeightS"].cValue, 2));
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$DescText$", rs["DescText"].sValue);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$ReferenceText$", rs["ReferenceText"].sValue);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$ReferenceSign$", rs["ReferenceSign"].sValue);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$ReferenceOrderNumber$", rs["ReferenceOrderNumber"].sValue);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$CurrUnit$", rs["CurrUnit"].sValue);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$FirstName$", sFirstName);
                    sMailSubject = StringFunctions.Replace(sMailSubject, "$LastName$", sLastName);

                    sMailBody = StringFunctions.Replace(sMailBody, "$ShoppingCartTypeDesc$", rs["ShoppingCartTypeDesc"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$TaxSum$", DataTypeFunctions.gsFormatNumber(rs["TaxSum"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$CartSumNet$", DataTypeFunctions.gsFormatNumber(rs["CartSumNet"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$CartSumGross$", DataTypeFunctions.gsFormatNumber(rs["CartSumGross"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$ShipmentCost$", DataTypeFunctions.gsFormatNumber(rs["ShipmentCost"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$TaxSum2$", DataTypeFunctions.gsFormatNumber(rs["TaxSum2"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$CartSumNet2$", DataTypeFunctions.gsFormatNumber(rs["CartSumNet2"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$CartSumGross2$", DataTypeFunctions.gsFormatNumber(rs["CartSumGross2"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$WeightS$", DataTypeFunctions.gsFormatNumber(rs["WeightS"].cValue, 2));
                    sMailBody = StringFunctions.Replace(sMailBody, "$DescText$", rs["DescText"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$ReferenceText$", rs["ReferenceText"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$ReferenceSign$", rs["ReferenceSign"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$ReferenceOrderNumber$", rs["ReferenceOrderNumber"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$CurrUnit$", rs["CurrUnit"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$Name1$", rs["Name1"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$Name2$", rs["Name2"].sValue);
                    sMailBody = StringFunctions.Replace(sMailBody, "$FirstName$", sFirstName);
                    sMailBody = StringFunctions.Replace(sMailBody, "$LastName$", sLastName);

                    ///HTML Mail fuer den Warenkorb 
                    if (sMailBody.Contains("$ShoppingCartPositions$"))
                    {
                        // The positions table is built only when the body contains
                        // $ShoppingCartPositions$, so other templates need no extra query. Column
                        // headers pass through Dictionary.gsTranslate, and every cell passes
                        // through XmlFunctions.gsXMLEncode before it goes into the HTML.
                        FastString oFast = new FastString();

                        oFast.bAppend("<table>" + StringFunctions.vbCrLf());

                        oFast.bAppend("<tr>" + StringFunctions.vbCrLf());
                        oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Bezeichnung")) + "</td>" + StringFunctions.vbCrLf());
                        oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Menge")) + "</td>" + StringFunctions.vbCrLf());
                        oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "ME")) + "</td>" + StringFunctions.vbCrLf());
                        oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Einzelpreis")) + "</td>" + StringFunctions.vbCrLf());
                        oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(Dictionary.gsTranslate(oClientInfo, "Gesamtpreis")) + "</td>" + StringFunctions.vbCrLf());
                        oFast.bAppend("</tr>" + StringFunctions.vbCrLf());

                        // Reads every position of the cart, fixed ones included; the cart query
                        // above counts only positions with FixedPos=0.
                        Recordset rsPositions = DataMethods.grsGetDBRecordset(oClientInfo,
                            "scp.Name1, scp.Quantity, scp.Unit, scp.Price, scp.Discount",
                            "tdWPShoppingCartPos scp",
                            "scp.ShoppingCartID=" + lShoppingCartID.ToString(),
                            "",
                            "scp.PosID"
                            );

                        while (!rsPositions.EOF)
                        {
                            decimal cPrice = rsPositions["Price"].cValue;
                            decimal cDiscount = rsPositions["Discount"].cValue;
                            // Discount is a percentage taken off the unit price. Example: price
                            // 20.00 with discount 25 gives 20 * 75 / 100 = 15.00.
                            cPrice = cPrice * (100 - cDiscount) / 100;

                            oFast.bAppend("<tr>" + StringFunctions.vbCrLf());
                            oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsPositions["Name1"].sValue) + "</td>" + StringFunctions.vbCrLf());
                            oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsPositions["Quantity"].sValue) + "</td>" + StringFunctions.vbCrLf());
                            oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(rsPositions["Unit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                            oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(cPrice, 2) + " " + rs["CurrUnit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                            // The line total is quantity times the discounted price, rounded by
                            // Currencies.gcCurrRoundCash for the cart's currency; for example 3 ×
                            // 15.00 = 45.00 before rounding. Both price cells carry the currency
                            // unit from the cart row.
                            oFast.bAppend("<td>" + XmlFunctions.gsXMLEncode(DataTypeFunctions.gsFormatNumber(Currencies.gcCurrRoundCash(oClientInfo, rsPositions["Quantity"].cValue * cPrice, rs["CurrUnit"].sValue), 2) + " " + rs["CurrUnit"].sValue) + "</td>" + StringFunctions.vbCrLf());
                            oFast.bAppend("</tr>" + StringFunctions.vbCrLf());
                            rsPositions.MoveNext();
                        }

                        oFast.bAppend("</table>");

                        sMailBody = StringFunctions.Replace(sMailBody, "$ShoppingCartPositions$", oFast.sString, false);
                    }
                }

                // NoOrderValues-Flag entfernen
                if (StringFunctions.InStr(-1, sMailBody, "$NoOrderValues$", false) != 0)
                    sMailBody = StringFunctions.Replace(sMailBody, "$NoOrderValues$", "", false);

                // After the $NoOrderValues$ marker is removed, the mail goes to
                // SendMailReminderMail before-event handlers in a DynamicObject. Afterwards
                // subject, TO, CC, BCC and body are read back, so a handler can change any of
                // them. Changes to AddressID, ContactID and MailTemplateID are not read back.
                DynamicObject oObj = new DynamicObject();
                oObj.set_Prop("AddressID", oMailAddressTo.lAddressID);
                oObj.set_Prop("ContactID", oMailAddressTo.lContactID);
                oObj.set_Prop("MailTemplateID", lMailTemplateID);

                oObj.set_Prop("MailBody", sMailBody);
                oObj.set_Prop("MailSubject", sMailSubject);

                oObj.set_Prop("TO", sTo);
                oObj.set_Prop("CC", sCC);
                oObj.set_Prop("BCC", sBCC);

                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "SendMailReminderMail", "", oObj); ;

                sMailSubject = oObj.get_sProp("MailSubject", "");
                sTo = oObj.get_sProp("TO", "");
                sCC = oObj.get_sProp("CC", "");
                sBCC = oObj.get_sProp("BCC", "");
                // The body is taken from the event object even when no handler changed it; this is
                // the only place oMailBody gets its text.
                oMailBody.bAppend(oObj.get_sProp("MailBody", ""));
            }

            /// To, CC, BCC ermitteln
            Collection oCollectionsTo;
            Collection oCollectionsCC;
            Collection oCollectionsBBC;

            oCollectionsTo = new Collection();
            oCollectionsCC = new Collection();
            oCollectionsBBC = new Collection();

            if (lMailTemplateID != 0)
            {
                // The template's own To, CC and BCC addresses are appended, with semicolons, after
                // the entries already in sTo, sCC and sBCC. A sender set on the template then
                // takes the place of EMailAddress.GetDefaultFromEMail, which is used only when the
                // template's sender is empty.
                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oCollectionsTo, ref oCollectionsCC, ref oCollectionsBBC );
                foreach (EMailAddress oAddress in oCollectionsTo)
                {
                    if (sTo.bIsNotNullOrEmpty()) sTo += ";";
                    sTo += oAddress.sAddress;
                }

                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oCollectionsTo, ref oCollectionsCC, ref oCollectionsBBC);
                foreach (EMailAddress oAddress in oCollectionsCC )
                {
                    if (sCC.bIsNotNullOrEmpty()) sCC += ";";
                    sCC += oAddress.sAddress;
                }

                MailTools.gbGetTemplateAdresses(oClientInfo, lMailTemplateID, ref oCollectionsTo, ref oCollectionsCC, ref oCollectionsBBC);
                foreach (EMailAddress oAddress in oCollectionsBBC )
                {
                    if (sBCC.bIsNotNullOrEmpty()) sBCC += ";";
                    sBCC += oAddress.sAddress;
                }

                /// Mail Absender (Wenn in Mailvorlage eingerichtet dann diesen ersetzen)
                sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates",
                    "MailTemplateID=" + lMailTemplateID.ToString());
            }

            /// Wenn kein Mail Absender auf Vorlage, dann Absender von Einstellungen
            if (sFrom.bIsNullOrEmpty()) sFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);

            /// Mailables (Dokumente der Mailvorlage) holen
            if (lMailTemplateID != 0)
            {
                // Collects the documents linked to the template through tdDocumentReferences with
                // TypeID=24. A document is kept when its ShowLanguage equals the recipient
                // language from msGetMailLanguage or is empty. Example: kept IDs 5 and 8 give
                // sAddMailables ",5,8".
                Recordset rsTemplate;
                string sIDs = "";
                rsTemplate = DataMethods.grsGetDBRecordset(oClientInfo,
                        "tdDocumentReferences.DocumentID,ShowLanguage",
                        "tdDocumentReferences inner join tdDocuments on tdDocumentReferences.DocumentID = tdDocuments.DocumentID",
                        "TypeID=24 And ReferenceID=" + lMailTemplateID.ToString());

                while (!rsTemplate.EOF)
                {
                    if (sLanguage == rsTemplate["ShowLanguage"].sValue || string.IsNullOrEmpty(rsTemplate["ShowLanguage"].sValue))
                    {
                        if (sIDs.bIsNotNullOrEmpty()) sIDs += ",";
                        sIDs += rsTemplate["DocumentID"].sValue;
                    }
                    rsTemplate.MoveNext();
                }
                if( sIDs.bIsNotNullOrEmpty()) sAddMailables += "," + sIDs;
            }

            /// Kontaktdaten aus Mailvorlage
            string sContactDesc;
            string sContactType;
            string sContactResult;
            string sContactTopic;

            sContactDesc = "";
            sContactType = "";
            sContactResult = "";
            sContactTopic = "";

            // Contact fields are filled only when the template has CreateContact set; otherwise
            // empty strings go to gbSaveMail.
            rs = DataMethods.grsGetDBRecordset(oClientInfo,
                "CreateContact,ContactDesc,ContactResult,ContactTopic,ContactType",
                "tdMailTemplates", "MailTemplateID=" + lMailTemplateID.ToString());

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

            int lSaveMailResult = 0;
            int lMailID = 0;
            // gbSaveMail gets sender, recipients, subject, body, attachment IDs and contact data,
            // and fills lMailID and lSaveMailResult by reference. A false result makes the
            // recorded MailID 0.
            bool bRes = MailTools.gbSaveMail(oClientInfo, ref lMailID, ref lSaveMailResult,
                sFrom, sTo, sCC, sBCC, sMailSubject, oMailBody.sString, 0, true,
                sContactDesc, sContactType, sContactTopic, sContactResult,
                sAddMailables
                );

            if (!bRes)
                lMailID = 0;

            // The record is inserted whether or not the save succeeded, so a failed cart is not
            // picked again for this reminder. The new ID comes from RecordID.glGetNextRecordID,
            // and the values go in as query parameters.
            QueryParams oQueryParams = new QueryParams();
            oQueryParams.AddParamInt("MailReminderMailID", RecordID.glGetNextRecordID(oClientInfo, "tdWPMailReminderMails"));
            oQueryParams.AddParamInt("MailReminderID", lMailReminderID);
            oQueryParams.AddParamInt("ShoppingCartID", lShoppingCartID);
            oQueryParams.AddParamInt("MailID", lMailID);

            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdWPMailReminderMails (MailReminderMailID, MailReminderID, ShoppingCartID, MailID) VALUES (@MailReminderMailID, @MailReminderID, @ShoppingCartID, @MailID)", oQueryParams);

            return bRes;
        }

        /// <summary>
        /// Returns the language of the recipient, used to choose the template documents to attach.
        /// </summary>
        private string msGetMailLanguage(ClientInfo oClientInfo, EMailAddress oAddressTo)
        {
            string sLanguage = string.Empty;

            try
            {
                // A valid recipient with a contact ID above 0 uses the contact's Language, and
                // otherwise the address's. An invalid recipient, an exception or an empty result
                // falls back to the InternalLanguage general property.
                if (oAddressTo.bValid)
                {
                    if (oAddressTo.lContactID > 0)
                        sLanguage = DataMethods.gsGetDBValue(oClientInfo, "Language", "tdContacts", "ContactID=" + oAddressTo.lContactID.ToString());
                    else
                        sLanguage = DataMethods.gsGetDBValue(oClientInfo, "Language", "tdAddresses", "AddressID=" + oAddressTo.lAddressID.ToString());
                }
                else
                    sLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage");
            }
            catch
            {
                sLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage");
            }

            if (sLanguage.Length == 0)
                sLanguage = GeneralProperties.gsGetGeneralProperty(oClientInfo, "InternalLanguage");

            return sLanguage;
        }
        #endregion
    }
}
