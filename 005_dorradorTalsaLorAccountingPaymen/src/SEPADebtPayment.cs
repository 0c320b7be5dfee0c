/*
 * Builds a SEPA payment file for one debt payment batch when a batch output event is raised, and
 * provides static helpers that load and check a customer's bank data. OnBefore first reads the
 * house bank account of the batch and checks its IBAN, BIC and sender data. It then walks the
 * batch positions in bank and currency order, checks each recipient, and adds each payment to one
 * SEPAPayments instance. When CombineOpenItems is set, it adds a running combined sum instead, and
 * mbCombine decides whether the next position joins that pending sum. When the content is valid,
 * it is stored on the batch with a file name and an XML report block; on any failure the method
 * adds a translated error, sets Error on the parameter object and cancels the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
    /// <summary>
    /// Event subscriber with no fields, so all state for one run lives in the locals of OnBefore
    /// and in the SEPAPayments object it creates.
    /// </summary>
    public class SEPADebtPayment : ISysEvents2
    {

        /// <summary>
        /// Empty body: nothing is done after the event, and bError and sMsg are left as they were
        /// passed in.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo
                            , string sPublisher
                            , string sEventName
                            , string sParams
                            , object oParam
                            , ref bool bError
                            , ref string sMsg)
        {
        }

        /// <summary>
        /// Does the whole export before the event. For output types other than 2 and 3 it returns
        /// without an error. On every check that fails it adds a translated error, sets Error to
        /// true on the parameter object, sets bCancel and returns, so no later step runs. Database
        /// writes made before the failing step, such as the SumPosID reset and marks already
        /// written while combining, are left as they are.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo
                             , string sPublisher
                             , string sEventName
                             , string sParams
                             , object oParam
                             , ref bool bCancel
                             , ref string sMsg)
        {
            // The parameter object supplies OutputType, Konfipay, BatchID, BankAccountID,
            // BookingDate and CombineOpenItems, and receives Error when a check fails.
            DynamicObject oDynP = (DynamicObject)oParam;

            if (oDynP == null)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Fehler bei der Parameterübergabe."));
                // With no parameter object there is nothing to set Error on, so only the error
                // text and the cancel flag are set.
                bCancel = true;
            }
            else
            {
                int lOutputType = oDynP.get_lProp("OutputType", 0);

                // Output types other than 2 and 3 are ignored: the method returns without adding
                // an error and without cancelling.
                if (lOutputType != 2 &&
                    lOutputType != 3)
                    return;

                // Version im Hinblick auf die Hausbank bestimmen!!
                int lSEPAProfile = 0;
                int lSEPAVersion = 3;  // default, falls kein Profil eingetragen ist

                // Type 3 fixes profile 6 and version 9. Type 2 keeps version 3 and uses profile 5
                // when Konfipay is true, and profile 0 otherwise.
                if (lOutputType == 3)
                {
                    lSEPAProfile = 6;
                    lSEPAVersion = 9;
                }
                else
                {
                    if (oDynP.get_bProp("Konfipay", false))
                        lSEPAProfile = 5;
                }

                SEPAPayments oSEPAPayments = new SEPAPayments(oClientInfo, lSEPAProfile, lSEPAVersion);
                // The version actually in use comes back from SEPAPayments, so every later test
                // for version >= 3 uses this value and not the defaults chosen above.
                lSEPAVersion = oSEPAPayments.SEPAVersion;

                int lBatchID = oDynP.get_lProp("BatchID", 0);
                // IBAN of the chosen house bank account; an empty or wrong value fails the check
                // below and cancels the run.
                string sIBAN = DataMethods.gsGetDBValue(oClientInfo, "IBAN", "tdBankAccounts", "BankAccountID=" + oDynP.get_lProp("BankAccountID", 0), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (!SEPATools.gbCheckIBAN(sIBAN))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die IBAN der Hausbank ist nicht korrekt angegeben (Prüfziffern)."));
                    oDynP.set_Prop("Error", true);
                    bCancel = true;
                    return;
                }

                string sBIC;
                // SEPA.CheckBIC controls the BIC handling for the sender and for every recipient.
                // With 1 and version >= 3 the BIC is skipped entirely, and with -1 an invalid BIC
                // is an error. With any other value, an invalid BIC is blanked for version >= 3
                // and kept as it is for older versions. Example: version 3, setting 0 and a BIC
                // that fails gbCheckBIC, so sBIC becomes empty.
                int lCheckBIC = GeneralProperties.glGetGeneralProperty(oClientInfo, "SEPA.CheckBIC", 0, oClientInfo.oClientProperties.lDivisionNr, 0);

                if (lSEPAVersion >= 3 && lCheckBIC == 1)
                {
                    sBIC = string.Empty;
                }
                else
                {
                    sBIC = DataMethods.gsGetDBValue(oClientInfo, "BIC", "tdBankAccounts", "BankAccountID=" + oDynP.get_lProp("BankAccountID", 0), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!SEPATools.gbCheckBIC(sBIC))
                    {
                        if (lCheckBIC == -1)
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC der Hausbank ist nicht korrekt angegeben."));
                            oDynP.set_Prop("Error", true);
                            bCancel = true;
                            return;
                        }
                        else
                        {
                            if (lSEPAVersion >= 3) sBIC = string.Empty;
                        }
                    }
                }

                // BankXSD of the account; it is applied as the SEPA header further down only when
                // it is not empty.
                string sSEPAHeader = DataMethods.gsGetDBValue(oClientInfo, "BankXSD", "tdBankAccounts", "BankAccountID=" + oDynP.get_lProp("BankAccountID", 0), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // A missing BookingDate yields DateTime(0), and the run stops unless gbDate
                // accepts the value.
                DateTime dtBooking = oDynP.get_dtProp("BookingDate", new DateTime(0));

                if (!DataTypeFunctions.gbDate(dtBooking))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Ungültiges Buchungsdatum angegeben."));
                    oDynP.set_Prop("Error", true);
                    bCancel = true;
                    return;
                }

                // This BatchID filter is reused for every read and write of the batch row and its
                // positions below.
                string sWhere = "BatchID=" + lBatchID;
                // The batch number is read here and later turned into the output file name.
                string sBatchNr = DataMethods.gsGetDBValue(oClientInfo, "BatchNumber", "tdPaymentDebtBatches", sWhere, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                int lBankAccountID = (int)oDynP.get_lProp("BankAccountID", 0);
                string sSenderName = SEPATools.getSenderName(oClientInfo, lBankAccountID);
                string sSenderOrgId = DataMethods.gsGetDBValue(oClientInfo, "CompanyIdentifier", "tdBankAccounts", "BankAccountID=" + lBankAccountID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sSenderCMMNumber = DataMethods.gsGetDBValue(oClientInfo, "CMMNumber", "tdBankAccounts", "BankAccountID=" + lBankAccountID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdBankAccounts", "BankAccountID=" + lBankAccountID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Anschrift nur bei SEPA-DD-Lastschriften mitschicken
                bool bWithPostalAddress = (lOutputType == 3 || DataMethods.gbGetDBValue(oClientInfo, "SEPA_AddPostalAddress", "tdBankAccounts", "BankAccountID=" + lBankAccountID, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
                // Stays null when no postal address is sent, so setPaymentSender then receives no
                // country.
                string sSenderCountryISO2 = null;
                if (bWithPostalAddress)
                {
                    sSenderCountryISO2 = DataMethods.gsGetDBValue(oClientInfo,
                                                    "COALESCE (co.CountryISO2, co.TaxEUCountry)"  // ISO-Code bevorzugen, falls gepflegt
                                                    , "tdBankAccounts ba INNER JOIN tdAddresses a ON ba.AddressID=a.AddressID INNER JOIN tdCountries co ON co.CountryID=a.Country"
                                                    , "BankAccountID=" + lBankAccountID
                                                    , "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                // The sender must be set before the validity check below and before any payment is
                // added.
                oSEPAPayments.setPaymentSender(sSenderName, sIBAN, sBIC, sSenderOrgId, sSenderCMMNumber, sCurrUnit, sSenderCountryISO2);

                // isValid is asked again after each position, so a failure at this point refers to
                // the sender data just set.
                if (!oSEPAPayments.isValid())
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Absenderdaten sind ungültig."));
                    oDynP.set_Prop("Error", true);
                    bCancel = true;
                    return;
                }

                if (sSEPAHeader.bIsNotNullOrEmpty())
                    oSEPAPayments.setSEPAHeader(sSEPAHeader);

                // Sixteen description slots are all set to empty strings below; only slot 0 is
                // filled, and it is overwritten with each payment's text.
                string[] asPaymentDesc = new string[16];

                // The batch due date becomes the send date of the file and is applied after all
                // payments are added.
                DateTime dtSendDate = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdPaymentDebtBatches", sWhere, new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                for (int x = 0; x <= 15; x++) asPaymentDesc[x] = "";

                // Clears the combination mark on every position of the batch first, so marks from
                // an earlier run do not remain; new marks are written while combining below.
                DataMethods2.glDBUpdate(oClientInfo, "tdPaymentDebtBatchPos", "SumPosID=NULL", sWhere);

                // Sorting by customer bank and currency puts combinable positions next to each
                // other, because mbCombine only compares a row with the single pending sum.
                string sOrderBy = "p.CustomerBankID,p.CurrUnit";
                string sFrom = "tdPaymentDebtBatchPos p INNER JOIN tdOpenItemsDebtMain m ON p.OpenItemID=m.OpenItemID INNER JOIN tdCustomers s ON m.CustomerID=s.CustomerID";
                string sFields = "p.PosID,p.OpenItemID,p.CustomerBankID,p.PaymentDesc,p.CurrUnit,p.PaymentAmount,s.CustomerNumber,m.OpenItemNr";

                Recordset rsPos = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sFrom, sWhere, "", sOrderBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                DynamicObject oDynSumPos = null;
                int lCombineOpenItems = oDynP.get_lProp("CombineOpenItems", 0);   // sollen alle offenen Posten einer Bank/Richtigung zusammengefasst werden ?
                // Combining needs a non-zero setting and at least two positions; a single position
                // always goes through the plain path and is added directly.
                bool bCombineOpenItems = (lCombineOpenItems != 0) && (rsPos.RecordCount > 1);

                int lPaymentDescLength = 0;

                if (bCombineOpenItems)
                {
                    oDynSumPos = new DynamicObject();
                    // Length limit used by mbCombine only when the setting is 1. With a pending
                    // text of "R1001" (5 chars), a new "R1002" (5) and the comma, the length is
                    // 11; with a limit of 10, mbCombine returns false and a new sum starts. Any
                    // other non-zero setting combines regardless of length.
                    lPaymentDescLength = SEPATools.getPaymentDescLength(oClientInfo);
                }

                while (!rsPos.EOF)
                {
                    string sCustomerNo = rsPos["CustomerNumber"].sValue;

                    // Any non-euro position stops the whole batch before its bank data is loaded.
                    if (rsPos["CurrUnit"].sValue != "EUR")
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Es können nur Euro-Beträge übergeben werden.") + " " + sCustomerNo);
                        oDynP.set_Prop("Error", true);
                        bCancel = true;
                        return;
                    }

                    // Loads IBAN, BIC, owner (falling back to the address name) and country for
                    // the position's customer bank. No row means the bank data is missing or not
                    // linked to a customer address.
                    Recordset rsBank = mrsGetCustomerData(oClientInfo, (int)rsPos["CustomerBankID"].lValue);
                    if (rsBank.EOF)
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Kundenbank angegeben.") + " " + sCustomerNo);
                        oDynP.set_Prop("Error", true);
                        bCancel = true;
                        return;
                    }

                    string sIBANPos = rsBank["BankIBAN"].sValue;
                    // The owner name is XML-decoded before it is checked and passed on as the
                    // recipient name.
                    string sNamePos = XmlFunctions.gsXMLDecode(rsBank["BankAccountOwner"].sValue);
                    string sBICPos;

                    string sMsgCheck = null;
                    // Same BIC rules as for the sender. Under setting -1, however, an invalid
                    // recipient BIC becomes an error message instead of an immediate return, so it
                    // goes through the shared error block below.
                    if (lSEPAVersion >= 3 && lCheckBIC == 1)
                    {
                        sBICPos = string.Empty;
                    }
                    else
                    {
                        sBICPos = rsBank["BankBIC"].sValue;
                        if (!SEPATools.gbCheckBIC(sBICPos))
                        {
                            if (lCheckBIC == -1)
                            {
                                sMsgCheck = Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC des Empfängers ist nicht korrekt angegeben. " + sNamePos);
                            }
                            else if (lSEPAVersion >= 3)
                                sBICPos = string.Empty;
                        }
                    }

                    // Name and IBAN are only checked when no BIC error was found, and this
                    // overload never checks the BIC again.
                    if (string.IsNullOrEmpty(sMsgCheck))
                    {
                        sMsgCheck = gsCheckBankData(oClientInfo, sNamePos, sIBANPos);
                    }

                    if (!string.IsNullOrEmpty(sMsgCheck))
                    {
                        oClientInfo.oErrors.bAdd(sMsgCheck + " " + sCustomerNo);
                        oDynP.set_Prop("Error", true);
                        bCancel = true;
                        return;
                    }

                    PostalAddress oPostalAddress = null;
                    if (bWithPostalAddress)
                    {
                        // Only the country code of the recipient's address is passed to the postal
                        // address.
                        oPostalAddress = new PostalAddress((string)rsBank["Country"].sValue);
                    }

                    string sOpenItemNr = rsPos["OpenItemNr"].sValue;

                    string sDesc = rsPos["PaymentDesc"].sValue;
                    if (sDesc.bIsNullOrEmpty())
                        sDesc = sOpenItemNr;    // falls leer ==> OP-Nummer übernehmen
                    asPaymentDesc[0] = sDesc;
                    // Batch amounts are passed on with their sign flipped by multiplying by minus
                    // one, for example 150.00 becomes -150.00.
                    decimal cPaymentAmt = rsPos["PaymentAmount"].cValue;

                    if (bCombineOpenItems)
                    {
                        // If the row joins, it is marked with the pending sum's PosID, and its
                        // amount, text and item number are added to the sum. If not, the pending
                        // sum is emitted as one payment and this row becomes the new pending sum.
                        // Example: rows A (bank 7, 100), B (bank 7, 50) and C (bank 9, 20) give
                        // one payment of -150 for A and B, and, after the loop, one of -20 for C.
                        if (mbCombine(oDynSumPos, lCombineOpenItems, (int)rsPos["CustomerBankID"].lValue, rsPos["CurrUnit"].sValue, sDesc, lPaymentDescLength))
                        {
                            // gefundene Position in tdPaymentDebtPos mit Prim.ID der DebSumPos kennzeichnen
                            if (DataMethods2.glDBUpdate(oClientInfo, "tdPaymentDebtBatchPos", "SumPosID=" + oDynSumPos.get_lProp("PosID", 0), "PosID=" + rsPos["PosID"].lValue) == 1)
                            {
                                // zusammenfassen
                                oDynSumPos.set_Prop("PaymentAmount", oDynSumPos.get_cProp("PaymentAmount", 0) + cPaymentAmt);
                                // Descriptions are joined with a comma and no space, and open item
                                // numbers with a comma and a space, e.g. "R1,R2" and "R1, R2".
                                oDynSumPos.set_Prop("PaymentDesc", oDynSumPos.get_sProp("PaymentDesc", "") + "," + sDesc);
                                oDynSumPos.set_Prop("OpenItemNr", oDynSumPos.get_sProp("OpenItemNr", "") + ", " + sOpenItemNr);
                            }
                            else
                            {
                                // Fehlermeldung und abbrechen
                                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten!"));
                                // Reached when the SumPosID update changed a row count other than
                                // exactly one.
                                oDynP.set_Prop("Error", true);
                                bCancel = true;
                                return;

                            }
                        }
                        else
                        {
                            // nicht zusammenfassbare DebtSumPos in SEPA-Buchung übernehmen
                            if (oDynSumPos.get_lProp("PosID", 0) != 0)
                            {
                                // The PosID guard skips this on the first row, while the sum
                                // object is still empty. Otherwise the pending sum's text and
                                // total replace the current row's values for this call.
                                asPaymentDesc[0] = oDynSumPos.get_sProp("PaymentDesc", "");
                                cPaymentAmt = oDynSumPos.get_cProp("PaymentAmount", 0);
                                oSEPAPayments.addPayment(oDynSumPos.get_sProp("BankAccountOwner", "")
                                                , oDynSumPos.get_sProp("BankIBAN", "")
                                                , oDynSumPos.get_sProp("BankBIC", "")
                                                , asPaymentDesc
                                                , decimal.MinusOne * cPaymentAmt
                                                , oDynSumPos.get_sProp("OpenItemNr", "")
                                                , (PostalAddress)oDynSumPos.get_oProp("PostalAddress", null)
                                                );
                            }

                            // vorgefundene Position als neue DebtSumPos benutzen 
                            oDynSumPos.gbInit(rsPos);
                            // gbInit loads the current row into the sum object. Owner, IBAN, BIC
                            // and address are not among the selected row fields, so they are added
                            // here for the later flush.
                            oDynSumPos.set_Prop("PaymentDesc", sDesc);
                            oDynSumPos.set_Prop("BankAccountOwner", sNamePos);
                            oDynSumPos.set_Prop("BankIBAN", sIBANPos);
                            oDynSumPos.set_Prop("BankBIC", sBICPos);
                            oDynSumPos.set_Prop("PostalAddress", oPostalAddress);
                        }
                    }
                    else
                        oSEPAPayments.addPayment(sNamePos, sIBANPos, sBICPos, asPaymentDesc, decimal.MinusOne * cPaymentAmt, sOpenItemNr, oPostalAddress);

                    // Validity is checked after every row, even when the row was only merged and
                    // no payment was added.
                    if (!oSEPAPayments.isValid())
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Zahlungsposition ist ungültig.") + " "
                                                    + sCustomerNo + "/" + DataTypeFunctions.gsCStr(decimal.MinusOne * cPaymentAmt) + "/" + sDesc + StringFunctions.vbCrLf()
                                                    + Dictionary.gsTranslate(oClientInfo, oSEPAPayments.getErrorText()));
                        oDynP.set_Prop("Error", true);
                        bCancel = true;
                        return;
                    }

                    rsPos.MoveNext();
                }

                if (bCombineOpenItems)
                {
                    //letzte Position noch übernehmen
                    asPaymentDesc[0] = oDynSumPos.get_sProp("PaymentDesc", "");
                    // The last pending sum is never emitted inside the loop, so it is added here.
                    // Combining requires at least two rows, so the sum object always exists at
                    // this point.
                    oSEPAPayments.addPayment(oDynSumPos.get_sProp("BankAccountOwner", "")
                                            , oDynSumPos.get_sProp("BankIBAN", "")
                                            , oDynSumPos.get_sProp("BankBIC", "")
                                            , asPaymentDesc
                                            , decimal.MinusOne * oDynSumPos.get_cProp("PaymentAmount", 0)
                                            , oDynSumPos.get_sProp("OpenItemNr", "")
                                            , (PostalAddress)oDynSumPos.get_oProp("PostalAddress", null)
                                            );

                    if (!oSEPAPayments.isValid())
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Die Zahlungsposition ist ungültig.") + " "
                                                    + oDynSumPos.get_sProp("CustomerNumber", "") + "/" + DataTypeFunctions.gsCStr(decimal.MinusOne * oDynSumPos.get_cProp("PaymentAmount", 0)) + "/" + asPaymentDesc[0] + StringFunctions.vbCrLf()
                                                    + Dictionary.gsTranslate(oClientInfo, oSEPAPayments.getErrorText()));
                        oDynP.set_Prop("Error", true);
                        bCancel = true;
                        return;
                    }
                }

                // The send date is set only after all payments have been added.
                oSEPAPayments.setSendDate(dtSendDate);

                // Builds the complete SEPA content from the sender, header, payments and send date
                // set above.
                string sContent = oSEPAPayments.getSEPAContent();

                // Only a valid object with non-empty content is stored; otherwise the run fails
                // with the error text from SEPAPayments.
                if (oSEPAPayments.isValid() && StringFunctions.Len(sContent) > 0)
                {
                    BinMemoryStream memOutputContent = new BinMemoryStream();
                    memOutputContent.Write(sContent, false);
                    // Records OutputType 2 and the bank account used on the batch before storing
                    // the content; a type 3 run is also recorded as 2.
                    DataMethods2.glDBUpdate(oClientInfo, "tdPaymentDebtBatches", "OutputType=2, BankAccountID =" + oDynP.get_lProp("BankAccountID", 0), sWhere);
                    DataMethods2.gbUpdateBinary(oClientInfo, "tdPaymentDebtBatches", "OutputContent", memOutputContent.ToArray(), sWhere);
                    // Spaces are removed for the file name: "B 12" gives "SEPAB12.xml", and an
                    // empty number gives "SEPAPayment.xml".
                    sBatchNr = StringFunctions.Replace(sBatchNr, " ", "", true);
                    if (sBatchNr.bIsNullOrEmpty())
                        sBatchNr = "SEPAPayment.xml";
                    else
                        sBatchNr = "SEPA" + sBatchNr + ".xml";
                    // The file name is stored last, after the content itself.
                    DataMethods2.glDBUpdate(oClientInfo, "tdPaymentDebtBatches", "OutputFileName=" + sBatchNr.gs2Sql(), sWhere);
                }
                else
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "SEPA: Beim Erzeugen der SEPA-Daten ist ein Fehler aufgetreten!.") + StringFunctions.vbCrLf() + Dictionary.gsTranslate(oClientInfo, oSEPAPayments.getErrorText()));
                    oDynP.set_Prop("Error", true);
                    bCancel = true;
                    return;
                }

                // Report-Daten setzen
                FastString sReportData = new FastString();

                // Builds a small XML block for the batch report, one element per line.
                sReportData.bAppend("<OutputReportData>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<BatchNumber>");
                // The batch number is read again, so the report shows the stored value with its
                // spaces, unlike the file name.
                sReportData.bAppend(DataMethods.gsGetDBValue(oClientInfo, "BatchNumber", "tdPaymentDebtBatches", sWhere, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
                sReportData.bAppend("</BatchNumber>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<BookingDate>");
                // The report's BookingDate is the current date, not the BookingDate parameter
                // checked above.
                sReportData.bAppend(DateTime.Now.ToString("dd.MM.yyyy"));
                sReportData.bAppend("</BookingDate>" + StringFunctions.vbCrLf());
                DateTime dtDue = DataMethods.gdtGetDBValue(oClientInfo, "DueDate", "tdPaymentDebtBatches", sWhere, new DateTime(0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // A due date that gbDate rejects is shown as today.
                if (!DataTypeFunctions.gbDate(dtDue))
                    dtDue = DateTime.Now;
                sReportData.bAppend("<DueDate>");
                sReportData.bAppend(dtDue.ToString("dd.MM.yyyy"));
                sReportData.bAppend("</DueDate>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<Count>");
                // Count and sum come from SEPAPayments, so combined positions count once with
                // their total.
                sReportData.bAppend(oSEPAPayments.getExchangeCount().ToString());
                sReportData.bAppend("</Count>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<SumEUR>");
                sReportData.bAppend(oSEPAPayments.getSumAmounts());
                sReportData.bAppend("</SumEUR>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<FileName>");
                sReportData.bAppend(sBatchNr);
                sReportData.bAppend("</FileName>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<MessageID>");
                sReportData.bAppend(oSEPAPayments.getMessageID());
                sReportData.bAppend("</MessageID>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<BIC>");
                // Sender BIC, which is empty when it was skipped or blanked above.
                sReportData.bAppend(sBIC);
                sReportData.bAppend("</BIC>" + StringFunctions.vbCrLf());
                sReportData.bAppend("<IBAN>");
                sReportData.bAppend(sIBAN);
                sReportData.bAppend("</IBAN>" + StringFunctions.vbCrLf());
                sReportData.bAppend("</OutputReportData>" + StringFunctions.vbCrLf());

                // Stored as a memo on the same batch row as the file content.
                DataMethods2.gbUpdateMemo(oClientInfo, "tdPaymentDebtBatches", "OutputReportData", sReportData.sString, sWhere);
            }
        }

        /// <summary>
        /// Prüft ob die in den beiden Elementen zusammengefassten Zahlungsdefinitionen zusammengelegt werden sollen
        /// </summary>
        /// <param name="oDynSumPos">aktueller Verwendungszweck </param>
        /// <param name="lCombineOpenItems">manuelle Einstellung zur Zusammenlegung</param>
        /// <param name="lCustomerBankID">zusammenzufassende Bankverbindung</param>
        /// <param name="sCurrUnit">zusammenzufassende Währungseinheit</param>
        /// <param name="sDesc">zusammenzufassender Verwendungszweck</param>
        /// <param name="lPaymentDescLength">max. Zahl der Zeichen, die im Verwendungszweck bei Überweisungen zur Verfügung stehen</param>
        /// <returns>true, wenn die Zuordnungsdefinitionen zusammengefasst werden sollen, false sonst</returns>
        private bool mbCombine(DynamicObject oDynSumPos, int lCombineOpenItems, int lCustomerBankID, string sCurrUnit, string sDesc, int lPaymentDescLength)
        {
            // stimmt generell Bankverbindung und Währung überein
            if (oDynSumPos.get_lProp("CustomerBankID", 0) == lCustomerBankID &&
                oDynSumPos.get_sProp("CurrUnit", "") == sCurrUnit)
            {
                // sollen offene Posten zusammengefasst werden
                if (lCombineOpenItems == 1)
                {
                    // überschreitet der neue Zusatztext die maximal zur Verfügung stehende Länge
                    if ((oDynSumPos.get_sProp("PaymentDesc", "").Length + sDesc.Length + 1) > lPaymentDescLength)
                        return false;
                    else
                        return true;
                }
                else
                    return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Empty body: no information is returned for the event, and sMsg is left unchanged.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo
                           , string sPublisher
                           , string sEventName
                           , string sParams
                           , object oParam
                           , ref string sMsg)
        {
        }

        /// <summary>
        /// Reads IBAN, BIC and owner for one bank data row, with the owner falling back to Name1 of
        /// the customer's address. The inner joins return no row when the bank data has no customer
        /// or address. These fields match what the recordset overloads of gsCheckBankData read.
        /// </summary>
        public static Recordset grsGetCustomerBank(ClientInfo oClientInfo, int lCustomerBankID)
        {
            Recordset rsQuerry = DataMethods.grsGetDBRecordset(oClientInfo
                                                            , "b.BankIBAN, b.BankBIC, COALESCE(b.BankAccountOwner, a.Name1) AS BankAccountOwner"
                                                            , "tdCustomers c INNER JOIN tdAddresses a ON c.AddressID = a.AddressID INNER JOIN tdBankData b ON b.CustomerID = c.CustomerID"
                                                            , "b.BankDataID=" + lCustomerBankID
                                                            , ""
                                                            , ""
                                                            , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return rsQuerry;
        }

        /// <summary>
        /// Same query as grsGetCustomerBank plus a Country column; the left join keeps the row even
        /// when no matching country exists.
        /// </summary>
        internal static Recordset mrsGetCustomerData(ClientInfo oClientInfo, int lCustomerBankID)
        {
            Recordset rsQuerry = DataMethods.grsGetDBRecordset(oClientInfo
                                                            , "b.BankIBAN, b.BankBIC, COALESCE(b.BankAccountOwner, a.Name1) AS BankAccountOwner,COALESCE(co.CountryISO2, co.TaxEUCountry) AS Country"
                                                            , "tdCustomers c INNER JOIN tdAddresses a ON c.AddressID=a.AddressID INNER JOIN tdBankData b ON b.CustomerID=c.CustomerID LEFT JOIN tdCountries co ON co.CountryID=a.Country"
                                                            , "b.BankDataID=" + lCustomerBankID
                                                            , ""
                                                            , ""
                                                            , dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return rsQuerry;
        }


        /// <summary>
        /// Prüft SEPA-relevante Bankdaten im Recordset, wie sie z.B. aus grsGetCustomerBank oder ähnlichen Methoden gewonnen werden können.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo-Objekt</param>
        /// <param name="rsBank">Recordset mit den Bankdaten. Müssen mind. die Felder BankAccountOwner und BankIBAN enthalten.</param>
        /// <returns>Fehlermeldung im Fehler-Fall, sonst empty</returns>
        public static string gsCheckBankData(ClientInfo oClientInfo, Recordset rsBank)
        {
            // Delegates without options, so the BIC is read but not checked.
            return gsCheckBankData(oClientInfo, rsBank, null);
        }

        /// <summary>
        /// Prüft SEPA-relevante Bankdaten im Recordset, wie sie z.B. aus grsGetCustomerBank oder ähnlichen Methoden gewonnen werden können.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo-Objekt</param>
        /// <param name="rsBank">Recordset mit den Bankdaten. Müssen mind. die Felder BankAccountOwner und BankIBAN enthalten.</param>
        /// <param name="oParams">Optionales DynObject mit Schlüsseln CheckBIC</param>
        /// <returns>Fehlermeldung im Fehler-Fall, sonst empty</returns>
        public static string gsCheckBankData(ClientInfo oClientInfo, Recordset rsBank, DynamicObject oParams)
        {
            // EOF means no bank data row was found.
            if (rsBank.EOF)
                return Dictionary.gsTranslate(oClientInfo, "SEPA: Keine Kundenbank angegeben.");

            string sNamePos = rsBank["BankAccountOwner"].sValue;
            string sIBANPos = rsBank["BankIBAN"].sValue;
            string sBICPos = rsBank["BankBIC"].sValue;

            // The BIC is passed along but only checked when oParams sets CheckBIC.
            return gsCheckBankData(oClientInfo, sNamePos, sIBANPos, sBICPos, oParams);
        }

        /// <summary>
        /// Prüft die drei wichtigen Bankdaten (die dabei mit Werten zu belegen sind) auf einigermassen Plausibilität.
        /// BIC wird dabei _nicht_ geprüft.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo-Objekt</param>
        /// <param name="sNamePos">Empfängername</param>
        /// <param name="sIBANPos">IBAN</param>
        /// <returns>Fehlermeldung im Fehler-Fall, sonst empty</returns>
        public static string gsCheckBankData(ClientInfo oClientInfo, string sNamePos, string sIBANPos)
        {
            // Passes an empty BIC and no options, so only the name and IBAN are tested.
            return gsCheckBankData(oClientInfo, sNamePos, sIBANPos, string.Empty, null);
        }

        /// <summary>
        /// Prüft die drei wichtigen Bankdaten (die dabei mit Werten zu belegen sind) auf einigermassen Plausibilität.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo-Objekt</param>
        /// <param name="sNamePos">Empfängername</param>
        /// <param name="sIBANPos">IBAN</param>
        /// <param name="sBICPos">BIC</param>
        /// <returns>Fehlermeldung im Fehler-Fall, sonst empty</returns>
        public static string gsCheckBankData(ClientInfo oClientInfo, string sNamePos, string sIBANPos, string sBICPos)
        {
            // Passes no options, so the given BIC is not checked either.
            return gsCheckBankData(oClientInfo, sNamePos, sIBANPos, sBICPos, null);
        }

        /// <summary>
        /// Prüft die drei wichtigen Bankdaten (die dabei mit Werten zu belegen sind) auf einigermassen Plausibilität.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo-Objekt</param>
        /// <param name="sNamePos">Empfängername</param>
        /// <param name="sIBANPos">IBAN</param>
        /// <param name="sBICPos">BIC</param>
        /// <param name="oParams">Optionales DynObject mit Schlüsseln CheckBIC</param>
        /// <returns>Fehlermeldung im Fehler-Fall, sonst empty</returns>
        public static string gsCheckBankData(ClientInfo oClientInfo, string sNamePos, string sIBANPos, string sBICPos, DynamicObject oParams)
        {
            // The checks run in the order name, IBAN, then optional BIC, and the first failure is
            // returned; an empty string means all checks passed.
            if (sNamePos.bIsNullOrEmpty())
                return Dictionary.gsTranslate(oClientInfo, "SEPA: Fehler beim Ermitteln des Empfängernamens.");

            // Only the presence of an IBAN is tested here, not its check digits.
            if (StringFunctions.Len(sIBANPos) < 1)
                return Dictionary.gsTranslate(oClientInfo, "SEPA: Die IBAN des Empfängers ist nicht korrekt angegeben. " + sNamePos);

            // The BIC is checked only when options are given and CheckBIC is true.
            if (oParams != null && oParams.get_bProp("CheckBIC", false))
            {
                if (!SEPATools.gbCheckBIC(sBICPos))
                    return Dictionary.gsTranslate(oClientInfo, "SEPA: Der BIC des Empfängers ist nicht korrekt angegeben. " + sNamePos);
            }

            return string.Empty;
        }
    }
}
