/*
 * Transfers customer, supplier and impersonal-account master data from the client database to an
 * accounting interface obtained through BatchTransfer.goGetInterface. Each public gsGet...List
 * method first builds a comma-separated ID list with a private mb... helper. That helper raises a
 * before-event that can cancel the run or supply the list itself; otherwise it queries the tables
 * using filters from the dialog XML. The list method then checks the transfer types the interface
 * reports: one type makes it hand the IDs back to the caller, and another makes it transfer each
 * ID itself inside a goInitTransfer, gbStartTransfer and gCloseTransfer session. After a fully
 * successful transfer, mSaveDate stamps a per-division setting that the helpers read on later runs
 * to select only records changed since then.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>
    /// Holds only static methods and keeps no fields. All state travels through ClientInfo, the
    /// settings table and the session cache, so calls can be made in any order.
    /// </summary>
    public class BaseTransfer
    {
        /// <summary>
        /// Uses target application 0 and passes everything else to the three-parameter overload.
        /// </summary>
        public static string gsGetCustomerList(ClientInfo oClientInfo, string sXmlParams)
        {
            return gsGetCustomerList(oClientInfo, sXmlParams, 0);
        }

        /// <summary>
        /// Selects customers from the dialog parameters, then either returns the ID list or
        /// transfers the customers, depending on the interface's transfer types. The result is
        /// "OK;12,40" when type 3 is listed, or "OK2;2" after transferring two customers when type
        /// 5 is listed without 3. Anything else is a translated message. Type 3 takes precedence
        /// when both codes are listed.
        /// </summary>
        public static string gsGetCustomerList(ClientInfo oClientInfo, string sXmlParams, int lTargetApp)
        {
            string gsGetCustomerList = "";
            AccInterface oDoc;
            object oTransferObject;
            string sIDs = "";
            string sTransferTypes = "";
            DynamicObject oParams;
            string[] vIDs;
            string sLogFile = "";
            int i;
            bool bOk = false;

            // -1 is passed as the division argument here, unlike gsGetImpersonalAccountList, which
            // passes the current division. A null interface ends the method with the translated
            // initialization error.
            oDoc = BatchTransfer.goGetInterface(oClientInfo, -1, lTargetApp);

            if ((oDoc == null))
            {
                gsGetCustomerList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Übergabeschnittstelle");
            }
            else if (mbGetCustomerList(oClientInfo, sXmlParams, ref sIDs))
            {
                // The ID list is already built at this point, so a cancelled event or an empty
                // selection never reaches this check and returns its message through the final
                // else branch. The boolean result of gbCheckTransferTypes is not used; only the
                // filled string matters.
                oDoc.gbCheckTransferTypes(oClientInfo, ref sTransferTypes);
                // Wrapping the codes in semicolons lets InStr match whole codes only. For example,
                // "3;13" becomes ";3;13;", which contains ";3;", while "13" alone becomes ";13;",
                // which does not.
                sTransferTypes = ";" + sTransferTypes + ";";
                if ((StringFunctions.InStr(1, sTransferTypes, ";3;", true) > 0))
                {
                    // No session is opened in this case. The caller receives the IDs after the
                    // "OK;" prefix and nothing is transferred here.
                    gsGetCustomerList = "OK;" + sIDs;
                }
                else if ((StringFunctions.InStr(1, sTransferTypes, ";5;", true) > 0))
                {
                    // Opens a transfer object for the current division. If it is null, the
                    // translated message is followed by a line break and the current text from
                    // oClientInfo.oErrors.
                    oTransferObject = oDoc.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
                    if ((oTransferObject == null))
                    {
                        gsGetCustomerList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Kunden");
                        gsGetCustomerList = gsGetCustomerList + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                    }
                    else
                    {
                        oParams = new DynamicObject();
                        // The start call receives TransferType 3 in the parameter object, not the
                        // 5 that selected this branch.
                        oParams.set_Prop("TransferType", 3);
                        if (!oDoc.gbStartTransfer(oClientInfo, oTransferObject, oParams, true))
                        {
                            gsGetCustomerList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Kunden");
                            gsGetCustomerList = gsGetCustomerList + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                        }
                        else
                        {
                            // IDs are converted with glCInt and transferred in list order. The
                            // first failure stops the loop and builds a message that names that
                            // customer by its entity description, followed by the current error
                            // text.
                            vIDs = StringFunctions.Split(sIDs, ",");
                            for (i = 0; i <= BasicFunctions.UBound(vIDs); i++)
                            {
                                bOk = oDoc.gbTransferCustomer(oClientInfo, oTransferObject, DataTypeFunctions.glCInt(vIDs[i]), ref sLogFile);
                                if (!bOk)
                                {
                                    string sDesc = Entities.gsGetEntityDesc(oClientInfo, "Customers", vIDs[i], 1);
                                    gsGetCustomerList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen des Kunden");
                                    gsGetCustomerList = gsGetCustomerList + " " + sDesc + " ";
                                    gsGetCustomerList = gsGetCustomerList + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                                    break;
                                }
                            }
                            // Both close calls run after the loop, whether it finished or stopped
                            // early. The first closes the transfer object and the second is a
                            // further call with null.
                            oDoc.gCloseTransfer(oClientInfo, oTransferObject);
                            oDoc.gCloseTransfer(oClientInfo, null);

                            // Even if every customer succeeded, an Err value of -1 under the
                            // AccTrans key in the session cache turns the run into a failure. The
                            // result is then only the current error text.
                            if (bOk && oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == -1)
                            {
                                bOk = false;
                                gsGetCustomerList = oClientInfo.oErrors.sErrText();
                            }

                            if (bOk)
                            {
                                // Only a fully successful run stamps LastCustDate, which
                                // mbGetCustomerList reads in changed-only mode. The count is
                                // UBound plus one, so the IDs "12,40" give "OK2;2".
                                mSaveDate(oClientInfo, "LastCustDate");
                                gsGetCustomerList = "OK2;" + (BasicFunctions.UBound(vIDs) + 1).ToString();
                            }
                        }
                    }
                }
                else
                {
                    gsGetCustomerList = Dictionary.gsTranslate(oClientInfo, "Das Übertragen von Kunden wird von der ausgewählten Schnittstelle nicht unterstützt.");
                }
            }
            else
            {
                // When mbGetCustomerList returns false, sIDs holds a message instead of IDs,
                // either the event's cancel text or the empty-selection text, so it is returned
                // unchanged.
                gsGetCustomerList = sIDs;
            }

            return gsGetCustomerList;
        }

        /// <summary>
        /// Follows the same pattern for impersonal accounts, with differences. The interface is
        /// requested for the current division with target application 5 and must be a
        /// TransferAccounts; otherwise the as-cast yields null and the initialization error is
        /// returned. Type 3 returns "OK;" plus the IDs, and type 12 transfers them here through
        /// gbTransferAccount.
        /// </summary>
        public static string gsGetImpersonalAccountList(ClientInfo oClientInfo, string sXmlParams)
        {
            TransferAccounts oDoc;
            oDoc = BatchTransfer.goGetInterface(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, 5) as TransferAccounts;

            if ((oDoc == null))
            {
                return Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Übergabeschnittstelle");
            }

            object oTransferObject;
            string sTransferTypes = string.Empty;
            oDoc.gbCheckTransferTypes(oClientInfo, ref sTransferTypes);
            // Wrapping in semicolons gives the same whole-code matching as in gsGetCustomerList.
            // Here the types are read before the list is built.
            sTransferTypes = ";" + sTransferTypes + ";";

            string sResult = string.Empty;
            string sMessage = string.Empty;
            // A false result returns the helper's message at once, before the transfer types are
            // looked at.
            if (!mbGetImpersonalAccounts(oClientInfo, sXmlParams, ref sResult))
            {
                return sResult;
            }

            if ((StringFunctions.InStr(1, sTransferTypes, ";3;", true) > 0))
            {
                return "OK;" + sResult;
            }
            else if ((StringFunctions.InStr(1, sTransferTypes, ";12;", true) > 0))
            {
                // Opens the session for the current division. Failure returns the translated text
                // plus the current error text.
                oTransferObject = oDoc.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
                if ((oTransferObject == null))
                {
                    sMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Konten");
                    sMessage = sMessage + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                    return sMessage;
                }
                else
                {
                    DynamicObject oParams = new DynamicObject();
                    // Here the TransferType passed to the start call is the same code, 12, that
                    // selected this branch.
                    oParams.set_Prop("TransferType", 12);
                    if (!oDoc.gbStartTransfer(oClientInfo, oTransferObject, oParams, true))
                    {
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Konten");
                        sMessage = sMessage + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                        return sMessage;
                    }
                    else
                    {
                        // Each account ID gets its own empty log-file variable. The first failed
                        // account stops the loop and names the account by its ImpersonalAccounts
                        // entity description.
                        string[] vIDs = StringFunctions.Split(sResult, ",");
                        bool bOk = false;
                        for (int i = 0; i <= BasicFunctions.UBound(vIDs); i++)
                        {
                            string sLogFile = string.Empty;
                            bOk = oDoc.gbTransferAccount(oClientInfo, oTransferObject, DataTypeFunctions.glCInt(vIDs[i]), ref sLogFile);
                            if (!bOk)
                            {
                                string sDesc = Entities.gsGetEntityDesc(oClientInfo, "ImpersonalAccounts", vIDs[i], 1);
                                sMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen des Kontos");
                                sMessage = sMessage + " " + sDesc + " ";
                                sMessage = sMessage + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                                break;
                            }
                        }
                        // Closes the transfer object and then calls gCloseTransfer again with
                        // null. Both calls run after a failed account as well as after a full run.
                        oDoc.gCloseTransfer(oClientInfo, oTransferObject);
                        oDoc.gCloseTransfer(oClientInfo, null);

                        // The session-cache Err flag of -1 overrides a successful loop, as in the
                        // customer path.
                        if (bOk && oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == -1)
                        {
                            bOk = false;
                            sMessage = oClientInfo.oErrors.sErrText();
                        }

                        if (bOk)
                        {
                            // LastImpersonalAccountDate is stamped before returning. vIDs.Length
                            // equals the UBound-plus-one count used elsewhere, so two accounts
                            // give "OK2;2".
                            mSaveDate(oClientInfo, "LastImpersonalAccountDate");
                            return "OK2;" + vIDs.Length.ToString();
                        }

                        // Reached when an account failed or the session-cache flag was set.
                        // sMessage holds the matching text in either case.
                        return sMessage;
                    }
                }
            }

            // Reached when neither ";3;" nor ";12;" is in the type list, after the account list
            // has already been built.
            return Dictionary.gsTranslate(oClientInfo, "Das Übertragen von Sachkonten wird von der ausgewählten Schnittstelle nicht unterstützt.");
        }

        public static string gsTransferImpersonalAccounts(ClientInfo oClientInfo, string sIDs)
        {
            return string.Empty;
        }

        /// <summary>
        /// Uses target application 0 and passes everything else to the three-parameter overload.
        /// </summary>
        public static string gsTransferCustomers(ClientInfo oClientInfo, string sIDs)
        {
            return gsTransferCustomers(oClientInfo, sIDs, 0);
        }

        /// <summary>
        /// Transfers a caller-supplied comma-separated list of customer IDs in one session. It does
        /// not check transfer types and does not call gbStartTransfer. It returns "OK" on success;
        /// otherwise it returns a message.
        /// </summary>
        public static string gsTransferCustomers(ClientInfo oClientInfo, string sIDs, int lTargetApp)
        {
            AccInterface oDoc;
            object oTransferObject;
            string gsTransferCustomers = "";
            string[] vIDs;
            int i;
            string sLogFile = "";
            bool bOk = false;

            // Uses the same interface lookup as gsGetCustomerList, with -1 as the division
            // argument. A null interface yields the initialization message.
            oDoc = BatchTransfer.goGetInterface(oClientInfo, -1, lTargetApp);

            if ((oDoc == null))
            {
                gsTransferCustomers = Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Übergabeschnittstelle");
            }
            else
            {
                // A null transfer object yields the translated message plus the current error
                // text, and nothing is transferred.
                oTransferObject = oDoc.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
                if ((oTransferObject == null))
                {
                    gsTransferCustomers = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Kunden");
                    gsTransferCustomers = gsTransferCustomers + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                }
                else
                {
                    // Each ID is converted with glCInt and sent through gbTransferCustomer. A
                    // failure writes a message naming the customer by its Customers entity
                    // description.
                    vIDs = StringFunctions.Split(sIDs, ",");
                    for (i = 0; i <= BasicFunctions.UBound(vIDs); i++)
                    {
                        bOk = oDoc.gbTransferCustomer(oClientInfo, oTransferObject, DataTypeFunctions.glCInt(vIDs[i]), ref sLogFile);
                        if (!bOk)
                        {
                            string sDesc = Entities.gsGetEntityDesc(oClientInfo, "Customers", vIDs[i], 1);
                            gsTransferCustomers = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen des Kunden");
                            gsTransferCustomers = gsTransferCustomers + " " + sDesc + " ";
                            gsTransferCustomers = gsTransferCustomers + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                        }
                    }
                    // Closes the transfer object, then calls gCloseTransfer again with null.
                    oDoc.gCloseTransfer(oClientInfo, oTransferObject);
                    oDoc.gCloseTransfer(oClientInfo, null);

                    // The session-cache Err value of -1 turns a successful result into the current
                    // error text.
                    if (bOk && oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == -1)
                    {
                        bOk = false;
                        gsTransferCustomers = oClientInfo.oErrors.sErrText();
                    }

                    if (bOk)
                    {
                        // Stamps the same LastCustDate setting as the list path, so both routes
                        // move the changed-since date forward.
                        mSaveDate(oClientInfo, "LastCustDate");
                        gsTransferCustomers = "OK";
                    }
                }
            }

            return gsTransferCustomers;
        }

        /// <summary>
        /// Uses target application 0 and passes everything else to the three-parameter overload.
        /// </summary>
        public static string gsGetSupplierList(ClientInfo oClientInfo, string sXmlParams)
        {
            return gsGetSupplierList(oClientInfo, sXmlParams, 0);
        }

        /// <summary>
        /// Supplier counterpart of gsGetCustomerList. Transfer type 4 returns "OK;" plus the IDs,
        /// and type 6 transfers the suppliers here. Code 4 is checked first, so it takes precedence
        /// when both codes are listed.
        /// </summary>
        public static string gsGetSupplierList(ClientInfo oClientInfo, string sXmlParams, int lTargetApp)
        {
            string gsGetSupplierList = "";
            AccInterface oDoc;
            object oTransferObject;
            string sIDs = "";
            string sTransferTypes = "";
            DynamicObject oParams;
            string[] vIDs;
            string sLogFile = "";
            int i;
            bool bOk = false;

            // Uses -1 as the division argument and the caller's target application. A null
            // interface yields the initialization message.
            oDoc = BatchTransfer.goGetInterface(oClientInfo, -1, lTargetApp);

            if ((oDoc == null))
            {
                gsGetSupplierList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Übergabeschnittstelle");
            }
            else if (mbGetSupplierList(oClientInfo, sXmlParams, ref sIDs))
            {
                oDoc.gbCheckTransferTypes(oClientInfo, ref sTransferTypes);
                // Semicolon wrapping makes ";4;" and ";6;" match whole codes only. For example,
                // ";14;" does not match ";4;".
                sTransferTypes = ";" + sTransferTypes + ";";
                if ((StringFunctions.InStr(1, sTransferTypes, ";4;", true) > 0))
                {
                    gsGetSupplierList = "OK;" + sIDs;
                }
                else if ((StringFunctions.InStr(1, sTransferTypes, ";6;", true) > 0))
                {
                    // Opens the session for the current division. A null object yields the
                    // translated message plus the error text.
                    oTransferObject = oDoc.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
                    if ((oTransferObject == null))
                    {
                        gsGetSupplierList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Lieferanten");
                        gsGetSupplierList = gsGetSupplierList + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                    }
                    else
                    {
                        oParams = new DynamicObject();
                        // The start call receives TransferType 4, not the 6 that selected this
                        // branch.
                        oParams.set_Prop("TransferType", 4);
                        if (!oDoc.gbStartTransfer(oClientInfo, oTransferObject, oParams, true))
                        {
                            gsGetSupplierList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Lieferanten");
                            gsGetSupplierList = gsGetSupplierList + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                        }
                        else
                        {
                            // Suppliers are transferred in list order. The first failure stops the
                            // loop with a message naming the supplier by its Suppliers entity
                            // description.
                            vIDs = StringFunctions.Split(sIDs, ",");
                            for (i = 0; i <= BasicFunctions.UBound(vIDs); i++)
                            {
                                bOk = oDoc.gbTransferSupplier(oClientInfo, oTransferObject, DataTypeFunctions.glCInt(vIDs[i]), ref sLogFile);
                                if (!bOk)
                                {
                                    string sDesc = Entities.gsGetEntityDesc(oClientInfo, "Suppliers", vIDs[i], 1);
                                    gsGetSupplierList = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen des Lieferanten");
                                    gsGetSupplierList = gsGetSupplierList + " " + sDesc + " ";
                                    gsGetSupplierList = gsGetSupplierList + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                                    break;
                                }
                            }

                            // Both close calls run whether the loop completed or stopped early.
                            oDoc.gCloseTransfer(oClientInfo, oTransferObject);
                            oDoc.gCloseTransfer(oClientInfo, null);

                            // The AccTrans session-cache Err value of -1 overrides a successful
                            // loop.
                            if (bOk && oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == -1)
                            {
                                bOk = false;
                                gsGetSupplierList = oClientInfo.oErrors.sErrText();
                            }

                            if (bOk)
                            {
                                // LastSuppDate is stamped only here, after success. The count is
                                // UBound plus one, so three IDs give "OK2;3".
                                mSaveDate(oClientInfo, "LastSuppDate");
                                gsGetSupplierList = "OK2;" + (BasicFunctions.UBound(vIDs) + 1).ToString();
                            }
                        }
                    }
                }
                else
                {
                    gsGetSupplierList = Dictionary.gsTranslate(oClientInfo, "Das Übertragen von Lieferanten wird von der ausgewählten Schnittstelle nicht unterstützt.");
                }
            }
            else
            {
                // sIDs holds the message produced by mbGetSupplierList, not IDs.
                gsGetSupplierList = sIDs;
            }

            return gsGetSupplierList;
        }

        /// <summary>
        /// Uses target application 0 and passes everything else to the three-parameter overload.
        /// </summary>
        public static string gsTransferSuppliers(ClientInfo oClientInfo, string sIDs)
        {
            return gsTransferSuppliers(oClientInfo, sIDs, 0);
        }

        /// <summary>
        /// Transfers a caller-supplied comma-separated list of supplier IDs in one session, without
        /// a transfer-type check or a gbStartTransfer call. It returns "OK" on success, else a
        /// message.
        /// </summary>
        public static string gsTransferSuppliers(ClientInfo oClientInfo, string sIDs, int lTargetApp)
        {
            AccInterface oDoc;
            object oTransferObject;
            string gsTransferSuppliers = "";
            string[] vIDs;
            int i;
            string sLogFile = "";
            bool bOk = false;

            oDoc = BatchTransfer.goGetInterface(oClientInfo, -1, lTargetApp);

            if ((oDoc == null))
            {
                gsTransferSuppliers = Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Übergabeschnittstelle");
            }
            else
            {
                // A null transfer object yields the translated message plus the current error
                // text.
                oTransferObject = oDoc.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);
                if ((oTransferObject == null))
                {
                    gsTransferSuppliers = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen der Lieferanten");
                    gsTransferSuppliers = gsTransferSuppliers + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                }
                else
                {
                    // Each ID is converted with glCInt and passed to gbTransferSupplier. A failure
                    // writes a message naming the supplier.
                    vIDs = StringFunctions.Split(sIDs, ",");
                    for (i = 0; i <= BasicFunctions.UBound(vIDs); i++)
                    {
                        bOk = oDoc.gbTransferSupplier(oClientInfo, oTransferObject, DataTypeFunctions.glCInt(vIDs[i]), ref sLogFile);
                        if (!bOk)
                        {
                            string sDesc = Entities.gsGetEntityDesc(oClientInfo, "Suppliers", vIDs[i], 1);
                            gsTransferSuppliers = Dictionary.gsTranslate(oClientInfo, "Fehler beim Übertragen des Lieferanten");
                            gsTransferSuppliers = gsTransferSuppliers + " " + sDesc + " ";
                            gsTransferSuppliers = gsTransferSuppliers + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                        }
                    }
                    // Closes the transfer object, then calls gCloseTransfer again with null.
                    oDoc.gCloseTransfer(oClientInfo, oTransferObject);
                    oDoc.gCloseTransfer(oClientInfo, null);

                    // The session-cache Err value of -1 turns success into the current error text.
                    if (bOk && oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == -1)
                    {
                        bOk = false;
                        gsTransferSuppliers = oClientInfo.oErrors.sErrText();
                    }

                    if (bOk)
                    {
                        // Stamps LastSuppDate, the setting mbGetSupplierList reads in changed-only
                        // mode.
                        mSaveDate(oClientInfo, "LastSuppDate");
                        gsTransferSuppliers = "OK";
                    }
                }
            }

            return gsTransferSuppliers;
        }

        /// <summary>
        /// Fills sList with customer IDs and returns true, or fills it with a message and returns
        /// false; callers return that message unchanged. The steps run in order: the before-event,
        /// then a list supplied by an event handler, then a database query.
        /// </summary>
        private static bool mbGetCustomerList(ClientInfo oClientInfo, string sXmlParams, ref string sList)
        {
            string sClause = "";
            // Range template for gsBuildClauseFromXML. Each semicolon-separated entry pairs an XML
            // field name with a CustomerNumber condition that contains the $1 placeholder.
            string sClauseX = "txtCustomerFromExt:CustomerNumber>='$1';txtCustomerToExt:CustomerNumber<='$1'";
            string sGroup;
            string sGroupTree;
            Recordset oRs;
            bool bOnlyChangedBaseData;
            DateTime dLastDate;
            string sKernelTables;
            FastString sbIDs = new FastString();

            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("XmlParams", sXmlParams);

            // Handlers receive the dialog XML as XmlParams and can cancel the run. On cancel,
            // their Message property is returned, or the current error text if Message is empty.
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingBaseTransfer", "GetCustomerList", "", oParams))
            {
                sList = oParams.get_sProp("Message", "");
                if (string.IsNullOrEmpty(sList))
                {
                    sList = oClientInfo.oErrors.sErrText();
                }

                return false;
            }

            // A non-empty CustomerList set by a handler replaces the whole query, so no division,
            // inactive or changed-since filter is applied to it.
            sList = oParams.get_sProp("CustomerList", "");

            if (!string.IsNullOrEmpty(sList))
            {
                return true;
            }

            // OnlyChangedBaseData is read per division from tdTransferAccountingSettings, with
            // false passed as the default value.
            bOnlyChangedBaseData = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OnlyChangedBaseData' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sClauseX, sXmlParams));
            sGroup = XmlFunctions.gsGetXMLText(sXmlParams, "cboCustomerGroup", "");
            // With a group selected and chkSubGroups empty, only that group matches. With
            // chkSubGroups set, the group's CustomerGroupTree value is used as a LIKE prefix: a
            // tree value "01" also matches "0105" and "010502". An empty tree value falls back to
            // the exact group match.
            if (sGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sXmlParams, "chkSubGroups", "").bIsNullOrEmpty())
                {
                    sClause = DataTools.gsClauseAnd(sClause, $"CustomerGroup={sGroup.gs2Sql()}");
                }
                else
                {
                    sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", $"CustomerGroupName={sGroup.gs2Sql()}", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sGroupTree.bIsNotNullOrEmpty())
                    {
                        sClause = DataTools.gsClauseAnd(sClause, $"CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE {(sGroupTree + "%").gs2Sql()})");
                    }
                    else
                        sClause = DataTools.gsClauseAnd(sClause, $"CustomerGroup={sGroup.gs2Sql()}");
                }
            }

            // A value of 0 means no payment condition was chosen, so that condition is added only
            // for nonzero IDs.
            int condFormulaID = XmlFunctions.glGetXMLTextValue(sXmlParams, "cboPaymentConditions", 0);

            sClause = Extensions.gsClauseAnd(sClause, $"PaymentConditions={condFormulaID}", condFormulaID != 0);
            // Inactive customers are excluded unless chkIncludeInactive is exactly "-1".
            sClause = Extensions.gsClauseAnd(sClause, "tdCustomers.InActive=0", XmlFunctions.gsGetXMLText(sXmlParams, "chkIncludeInactive", "") != "-1");
            // Customers with no division or division 0 are selected in every division; others are
            // selected only in their own division.
            sClause = DataTools.gsClauseAnd(sClause, $"(tdCustomers.Division IS NULL OR tdCustomers.Division=0 OR tdCustomers.Division={oClientInfo.oClientProperties.lDivisionNr})");

            sKernelTables = "tdCustomers";
            if (bOnlyChangedBaseData)
            {
                // The fallback DateTime(0) is passed for a missing LastCustDate. If gbDate rejects
                // the read value, no date filter is added and all customers matching the other
                // conditions are selected.
                dLastDate = DataMethods.gdtGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='LastCustDate' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (DataTypeFunctions.gbDate(dLastDate))
                {
                    // A customer counts as changed if the customer row, its address or any of its
                    // tdBankData rows was created or changed at or after the last date.
                    sClause = DataTools.gsClauseAnd(sClause, $"(tdCustomers.ChangeDate>={DataTools.gsDateTime2Sql(dLastDate)} OR tdCustomers.CreationDate>={DataTools.gsDateTime2Sql(dLastDate)} OR tdAddresses.CreationDate>={DataTools.gsDateTime2Sql(dLastDate)} OR tdAddresses.ChangeDate>={DataTools.gsDateTime2Sql(dLastDate)} OR EXISTS(SELECT BankDataID FROM tdBankData WHERE CustomerID=tdCustomers.CustomerID AND CreationDate>={DataTools.gsDateTime2Sql(dLastDate)}) OR EXISTS(SELECT BankDataID FROM tdBankData WHERE CustomerID=tdCustomers.CustomerID AND ChangeDate>={DataTools.gsDateTime2Sql(dLastDate)}))");
                    // The address join is added only here because only the changed-since condition
                    // refers to tdAddresses. Being an inner join, it also drops customers without
                    // a matching address row.
                    sKernelTables = sKernelTables + " INNER JOIN tdAddresses ON tdCustomers.AddressID = tdAddresses.AddressID ";
                }
            }

            // Only CustomerID is read, ordered by CustomerNumber, so the list and any later
            // transfer follow customer-number order. An empty result gives the translated
            // no-customer message and false.
            oRs = DataMethods.grsGetDBRecordset(oClientInfo, "CustomerID", sKernelTables, sClause, "", "CustomerNumber", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (oRs.EOF)
            {
                sList = Dictionary.gsTranslate(oClientInfo, "Kein zu übertragender Kunde in der angegebenen Auswahl vorhanden.");
                return false;
            }
            while (!oRs.EOF)
            {
                // Each ID is written with a leading comma, and Mid from position 2 removes the
                // first one. For example, IDs 12 and 40 give ",12,40" and then "12,40".
                sbIDs.bAppend("," + oRs.get_Fields("CustomerID").sValue);
                oRs.MoveNext();
            }
            oRs.Close();
            sList = StringFunctions.Mid(sbIDs.sString, 2);
            return true;
        }

        /// <summary>
        /// Supplier counterpart of mbGetCustomerList, with the same sList contract. It uses the
        /// GetSupplierList event, the SupplierList handler property, SupplierGroupTree prefixes,
        /// tdBankDataS and the LastSuppDate setting.
        /// </summary>
        private static bool mbGetSupplierList(ClientInfo oClientInfo, string sXmlParams, ref string sList)
        {
            string sClause = "";
            // Range template pairing the from and to XML fields with SupplierNumber conditions
            // that contain $1.
            string sClauseX = "txtSupplierFromExt:SupplierNumber>='$1';txtSupplierToExt:SupplierNumber<='$1'";
            string sGroup;
            string sGroupTree;
            Recordset oRs;
            bool bOnlyChangedBaseData;
            DateTime dLastDate;
            string sKernelTables;
            FastString sbIDs = new FastString();

            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("XmlParams", sXmlParams);

            // A cancelling handler's Message, or else the current error text, becomes sList, and
            // false is returned.
            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingBaseTransfer", "GetSupplierList", "", oParams))
            {
                sList = oParams.get_sProp("Message", "");
                if (string.IsNullOrEmpty(sList))
                {
                    sList = oClientInfo.oErrors.sErrText();
                }

                return false;
            }

            // A non-empty SupplierList from a handler is returned as is, and no query runs.
            sList = oParams.get_sProp("SupplierList", "");

            if (!string.IsNullOrEmpty(sList))
            {
                return true;
            }

            bOnlyChangedBaseData = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OnlyChangedBaseData' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sClauseX, sXmlParams));
            sGroup = XmlFunctions.gsGetXMLText(sXmlParams, "cboSupplierGroup", "");
            // Without chkSubGroups, only the exact group matches. With it, groups whose
            // SupplierGroupTree starts with the selected group's tree value also match. An empty
            // tree value falls back to the exact match.
            if (sGroup.bIsNotNullOrEmpty())
            {
                if (XmlFunctions.gsGetXMLText(sXmlParams, "chkSubGroups", "").bIsNullOrEmpty())
                {
                    sClause = DataTools.gsClauseAnd(sClause, $"SupplierGroup={sGroup.gs2Sql()}");
                }
                else
                {
                    sGroupTree = DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups", $"SupplierGroupName={sGroup.gs2Sql()}", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sGroupTree.bIsNotNullOrEmpty())
                    {
                        sClause = DataTools.gsClauseAnd(sClause, $"SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups WHERE SupplierGroupTree LIKE {(sGroupTree + "%").gs2Sql()})");
                    }
                    else
                        sClause = DataTools.gsClauseAnd(sClause, $"SupplierGroup={sGroup.gs2Sql()}");
                }
            }

            int condFormulaID = XmlFunctions.glGetXMLTextValue(sXmlParams, "cboPaymentConditions", 0);

            // The payment condition is added only when nonzero. Inactive suppliers are excluded
            // unless chkIncludeInactive is exactly "-1".
            sClause = Extensions.gsClauseAnd(sClause, $"PaymentConditions={condFormulaID}", condFormulaID != 0);
            sClause = Extensions.gsClauseAnd(sClause, "tdSuppliers.InActive=0", XmlFunctions.gsGetXMLText(sXmlParams, "chkIncludeInactive", "") != "-1");
            // Suppliers with no division or division 0 are selected in every division.
            sClause = DataTools.gsClauseAnd(sClause, $"(tdSuppliers.Division IS NULL OR tdSuppliers.Division=0 OR tdSuppliers.Division={oClientInfo.oClientProperties.lDivisionNr})");

            sKernelTables = "tdSuppliers";
            if (bOnlyChangedBaseData)
            {
                // LastSuppDate filters only when gbDate accepts the value read; DateTime(0) is the
                // default passed for a missing row.
                dLastDate = DataMethods.gdtGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='LastSuppDate' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (DataTypeFunctions.gbDate(dLastDate))
                {
                    // Changed means the supplier, its address or one of its tdBankDataS rows was
                    // created or changed at or after the last date. The inner join to tdAddresses
                    // exists only for this condition.
                    sClause = DataTools.gsClauseAnd(sClause, $"(tdSuppliers.ChangeDate>={DataTools.gsDateTime2Sql(dLastDate)} OR tdSuppliers.CreationDate>={DataTools.gsDateTime2Sql(dLastDate)} OR tdAddresses.CreationDate>={DataTools.gsDateTime2Sql(dLastDate)} OR tdAddresses.ChangeDate>={DataTools.gsDateTime2Sql(dLastDate)} OR EXISTS(SELECT BankDataID FROM tdBankDataS WHERE SupplierID=tdSuppliers.SupplierID AND CreationDate>={DataTools.gsDateTime2Sql(dLastDate)}) OR EXISTS(SELECT BankDataID FROM tdBankDataS WHERE SupplierID=tdSuppliers.SupplierID AND ChangeDate>={DataTools.gsDateTime2Sql(dLastDate)}))");
                    sKernelTables = sKernelTables + " INNER JOIN tdAddresses ON tdSuppliers.AddressID = tdAddresses.AddressID ";
                }
            }

            // Only SupplierID is read, ordered by SupplierNumber. An empty result returns the
            // translated no-supplier message with false.
            oRs = DataMethods.grsGetDBRecordset(oClientInfo, "SupplierID", sKernelTables, sClause, "", "SupplierNumber", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (oRs.EOF)
            {
                sList = Dictionary.gsTranslate(oClientInfo, "Kein zu übertragender Lieferant in der angegebenen Auswahl vorhanden.");
                return false;
            }
            while (!oRs.EOF)
            {
                // Comma-prefixed IDs are joined, and Mid from position 2 drops the leading comma.
                sbIDs.bAppend("," + oRs.get_Fields("SupplierID").sValue);
                oRs.MoveNext();
            }
            oRs.Close();
            sList = StringFunctions.Mid(sbIDs.sString, 2);
            return true;
        }

        /// <summary>
        /// Builds the impersonal-account ID list with the same event contract as the other helpers.
        /// It has no group, payment-condition or inactive filters, and its date and division values
        /// go in as query parameters.
        /// </summary>
        private static bool mbGetImpersonalAccounts(ClientInfo oClientInfo, string sXmlParams, ref string sList)
        {
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("XmlParams", sXmlParams);

            if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingBaseTransfer", "GetImpersonalAccounts", "", oParams))
            {
                sList = oParams.get_sProp("Message", "");
                if (string.IsNullOrEmpty(sList))
                {
                    sList = oClientInfo.oErrors.sErrText();
                }

                return false;
            }

            // A non-empty ImpersonalAccounts value from a handler skips the query.
            sList = oParams.get_sProp("ImpersonalAccounts", "");

            if (!string.IsNullOrEmpty(sList))
            {
                return true;
            }

            bool bOnlyChangedBaseData = DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='OnlyChangedBaseData' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            string sClause = string.Empty;
            // Range template on AccountNumber, filled from the two account-number fields in the
            // XML.
            string sClauseX = "txtImpersonalAccFromExt:AccountNumber>='$1';txtImpersonalAccToExt:AccountNumber<='$1'";
            sClause = DataTools.gsClauseAnd(sClause, XmlFunctions.gsBuildClauseFromXML(sClauseX, sXmlParams));

            QueryParams oQueryParams = new QueryParams();
            if (bOnlyChangedBaseData)
            {
                DateTime dLastDate = DataMethods.gdtGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='LastImpersonalAccountDate' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (DataTypeFunctions.gbDate(dLastDate))
                {
                    // One @ChangeDate parameter serves both the ChangeDate and CreationDate
                    // comparisons. Only the account row itself is checked, not any related table.
                    oQueryParams.AddParamDate("ChangeDate", dLastDate);
                    sClause = Extensions.gsClauseAnd(sClause, $"(ChangeDate>=@ChangeDate OR CreationDate>=@ChangeDate)");
                }
            }

            // The division filter applies only when the general property
            // Accounting_AccountDivisions is nonzero. Accounts with DivisionNr 0 are then shared
            // by every division.
            if (GeneralProperties.glGetGeneralProperty(oClientInfo, "Accounting_AccountDivisions", null) != 0)
            {
                oQueryParams.AddParamInt("Division", oClientInfo.oClientProperties.lDivisionNr);
                sClause = Extensions.gsClauseAnd(sClause, $"(DivisionNr=0 OR DivisionNr=@Division)");
            }

            // Only AccountID is selected, so field index 0 below is that ID. Rows come ordered by
            // AccountNumber.
            FastRecordset frs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "AccountID", "tdImpersonalAccounts", sClause, oQueryParams, "", "AccountNumber", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (frs.EOF)
            {
                sList = Dictionary.gsTranslate(oClientInfo, "Kein zu übertragender Sachkontenummer in der angegebenen Auswahl vorhanden.");
                return false;
            }

            FastString oFastString = new FastString();
            while (!frs.EOF)
            {
                oFastString.bAppend("," + frs.get_Fields(0).sValue);
                frs.MoveNext();
            }

            // Removes the leading comma from the joined list, for example ",7,9" becomes "7,9".
            sList = StringFunctions.Mid(oFastString.sString, 2);
            return true;
        }

        /// <summary>
        /// Stores the current time as the SettingValue of the setting named by sProp for the
        /// current division. It is the only writer of the Last...Date values that the helpers read.
        /// </summary>
        private static void mSaveDate(ClientInfo oClientInfo, string sProp)
        {
            DateTime dDate = DataMethods.gdtGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting=" + sProp.gs2Sql() + " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, new DateTime(0), PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Inserts the Setting and DivisionNr row first when it does not exist, so the UPDATE
            // below always has a row to change.
            if (!DataMethods.gbDBExists(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting=" + sProp.gs2Sql() + " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdTransferAccountingSettings(Setting,DivisionNr) VALUES(" + sProp.gs2Sql() + "," + oClientInfo.oClientProperties.lDivisionNr + ")");
            }

            // Writes DateTime.Now.ToString() in the current culture's text format. The helpers
            // read this value back with gdtGetDBValue as the changed-since date.
            DataMethods2.glDBUpdate(oClientInfo, "tdTransferAccountingSettings", "SettingValue=" + DateTime.Now.ToString().gs2Sql(), "Setting=" + sProp.gs2Sql() + " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr);
        }
    }
}
