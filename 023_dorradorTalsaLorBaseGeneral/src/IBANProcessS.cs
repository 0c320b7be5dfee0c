/*
 * Runs an IBAN assistant over supplier bank data. bOpenServerProcess writes a tdIBANBatches header
 * and keeps its ID as a client value. bGetItemList turns the XML options in sParams into a filter
 * and returns the matching tdBankDataS IDs. bProcessItem, called per ID, computes the IBAN,
 * optionally looks up the BIC and updates the row, and logs a tdIBANBatchPos row.
 * bOpenServerProcess must run first, since positions take their batch ID from that client value,
 * and the remaining hooks only return true.
 */
using System;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Base.General
{
    public class IBANProcessS : IServerProcess
    {
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // Batch started
            int nBatchID;
            // The description fills the translated template, $1 with today's date and the current
            // time and $2 with the user's description, and is then cut to 50 characters.
            string s1 = Dictionary.gsTranslate(oClientInfo, "IBAN Assistent $1 $2");
            s1 = StringFunctions.Replace(s1, "$1", DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString());
            s1 = StringFunctions.Replace(s1, "$2", User.gsGetUserDesc(oClientInfo));
            s1 = StringFunctions.Left(s1, 50);
            nBatchID = RecordID.glGetNextRecordID(oClientInfo, "tdIBANBatches");
            // BatchType 1 is written for this process, and its positions use BankDataType 1.
            string sSQL = "INSERT INTO tdIBANBatches(BatchID,UserName,StartDate,BatchDesc, BatchType) " +
                          "VALUES(" + nBatchID + ", " + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ", " +
                          DateTime.Now.gs2Sql(true) + ", " + s1.gs2Sql() + ",1)";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            // bProcessItem reads the key IBANWizS_CurrentBatchID, so each position logged
            // afterwards for this client joins this batch.
            ClientValues.gbSetClientValue(oClientInfo, "IBANWizS_CurrentBatchID", nBatchID);
            return true;
        }

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            var oFastString = new FastString();
            int nBatchID = ClientValues.glGetClientValue(oClientInfo, "IBANWizS_CurrentBatchID");
            string sFilter = "";
            string sTemp;
            FastRecordset frsData;
            var bIsNotFirst = false;
            // Conditions are chained with gsClauseAnd onto sFilter, which starts empty; an option
            // left empty in sParams adds nothing.
            if (DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "//chkOnlyEmptyIBAN")))
                sFilter = sFilter.gsClauseAnd("(tdBankDataS.BankIBAN IS NULL OR tdBankDataS.BankIBAN='')");
            sTemp = XmlFunctions.gsGetXMLText(sParams, "//txtSupplierFromExt");
            if (sTemp.bIsNotNullOrEmpty()) sFilter = sFilter.gsClauseAnd("tdSuppliers.SupplierNumber>=" + sTemp.gs2Sql());
            sTemp = XmlFunctions.gsGetXMLText(sParams, "//txtSupplierToExt");
            if (sTemp.bIsNotNullOrEmpty()) sFilter = sFilter.gsClauseAnd("tdSuppliers.SupplierNumber<=" + sTemp.gs2Sql());
            string sSuppFilter = "";
            string customerGroup = XmlFunctions.gsGetXMLText(sParams, "//cboSupplierGroup");
            // customerGroup holds the chosen supplier group. Without chkSubGroups only that group
            // matches, and any non-empty text in chkSubGroups switches it on. With it, every group
            // whose SupplierGroupTree starts with the chosen group's tree value matches, so 0102
            // also takes in 010201. A group without a tree value falls back to the exact match.
            if (customerGroup.bIsNotNullOrEmpty())
                if (XmlFunctions.gsGetXMLText(sParams, "//chkSubGroups").bIsNullOrEmpty())
                    sSuppFilter = "tdSuppliers.SupplierGroup=" + customerGroup.gs2Sql();
                else
                {
                    string sGroupTree =
                        DataMethods.gsGetDBValue(oClientInfo, "SupplierGroupTree", "tdSupplierGroups",
                            "SupplierGroupName=" + customerGroup.gs2Sql());
                    if (sGroupTree.bIsNotNullOrEmpty())
                        sSuppFilter = "tdSuppliers.SupplierGroup IN (SELECT SupplierGroupName FROM tdSupplierGroups " +
                                      "WHERE SupplierGroupTree LIKE " + (sGroupTree + "%").gs2Sql() + ")";
                    else
                        sSuppFilter = "tdSuppliers.SupplierGroup=" + customerGroup.gs2Sql();
                }

            if (sSuppFilter.bIsNotNullOrEmpty())
                sFilter = sFilter.gsClauseAnd(sSuppFilter);
            // The home country is the Country general property, with D and A mapped to DE and AT.
            // If the chosen country equals it, ignoring case, rows without a BankCountry are
            // included too, because bProcessItem treats an empty country as the home country.
            string sCountry = XmlFunctions.gsGetXMLText(sParams, "//cboCountry");
            string s1 = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country", null);
            if (s1 == "D") s1 = "DE";
            if (s1 == "A") s1 = "AT";
            if (StringFunctions.UCase(sCountry) == StringFunctions.UCase(s1))
                sFilter = sFilter.gsClauseAnd("(tdBankDataS.BankCountry IS NULL OR tdBankDataS.BankCountry=" +
                                             sCountry.gs2Sql() + ")");
            else
                sFilter = sFilter.gsClauseAnd("tdBankDataS.BankCountry=" + sCountry.gs2Sql());
            frsData = DataMethods.gfrsGetFastRecordset(oClientInfo, "BankDataID",
                "tdSuppliers INNER JOIN tdBankDataS ON tdSuppliers.SupplierID=tdBankDataS.SupplierID", sFilter, "",
                "tdSuppliers.SupplierID");
            // IDs are joined with semicolons and no trailing separator, e.g. 12;15;20, and no rows
            // give an empty list.
            while (!frsData.EOF)
            {
                if (bIsNotFirst)
                    oFastString.bAppend(";");
                else
                    bIsNotFirst = true;
                oFastString.bAppend(frsData[0].sValue);
                frsData.MoveNext();
            }

            sItemList = oFastString.sString;
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            int nBankDataID = DataTypeFunctions.glCInt(sItemID);
            Recordset rsSQL;
            string sSQL = "";
            rsSQL = DataMethods.grsGetDBRecordset(oClientInfo, "BankNumber,BankAccountNumber,BankIBAN,BankBIC,BankCountry",
                "tdBankDataS", "BankDataID=" + nBankDataID);
            // A missing supplier bank data row is neither updated nor logged, and the item still
            // reports success.
            if (!rsSQL.EOF)
            {
                bool bGetBIC, bUpdateData, bOnlyDiff;
                int nBatchID, nPosID;
                string s1 = "";
                string sIBAN;
                int nCheckState = 0;
                bGetBIC = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "//chkGetBIC"));
                bUpdateData = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "//chkUpdateData"));
                bOnlyDiff = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "//chkUpdateDiffData"));
                nBatchID = ClientValues.glGetClientValue(oClientInfo, "IBANWizS_CurrentBatchID");
                nPosID = RecordID.glGetNextRecordID(oClientInfo, "tdIBANBatchPos");
                // An empty bank country falls back to the home country before the IBAN and BIC
                // lookups.
                string sCountry = rsSQL["BankCountry"].sValue;
                if (sCountry.bIsNullOrEmpty())
                    sCountry = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country", null);
                if (sCountry == "D") sCountry = "DE";
                if (sCountry == "A") sCountry = "AT";

                string sBankNumber = rsSQL["BankNumber"].sValue;
                // The bank number without spaces is also used for the BIC lookup and stored in the
                // position row.
                sBankNumber = StringFunctions.Replace(sBankNumber, " ", "");
                sIBAN = IBANTools.gsCalcIBAN(oClientInfo, sCountry, sBankNumber, rsSQL["BankAccountNumber"].sValue);
                // The BIC is looked up in the master data source by country and bank number; with
                // chkGetBIC off, s1 and so BICNew stay empty.
                if (bGetBIC)
                    s1 = DataMethods.gsGetDBValue(oClientInfo, "BankBIC", "tsBankNumbers",
                        "CountryID=" + sCountry.gs2Sql() + " AND BankNumber=" + sBankNumber.gs2Sql(), "", wfEnumDataSources.wfDataSourceMaster);
                // CheckState is 3 when no IBAN could be computed, 1 when it equals the stored
                // IBAN, 2 when it differs and stored values are only filled or left alone, and 4
                // when it differs in overwrite mode. State 3 is never replaced, because every
                // later assignment needs a non-empty IBAN.
                if (sIBAN.bIsNullOrEmpty()) nCheckState = 3;
                if (bUpdateData)
                {
                    // chkUpdateDiffData overwrites the stored IBAN and BIC with any computed or
                    // found value, even when they are already filled.
                    if (bOnlyDiff)
                    {
                        if (sIBAN.bIsNotNullOrEmpty())
                            sSQL = "BankIBAN=" + sIBAN.gs2Sql();
                        if (bGetBIC && s1.bIsNotNullOrEmpty())
                        {
                            if (sSQL.bIsNotNullOrEmpty()) sSQL += ", ";
                            sSQL = sSQL + "BankBIC=" + s1.gs2Sql();
                        }

                        if (sIBAN.bIsNotNullOrEmpty())
                        {
                            if (sIBAN == rsSQL["BankIBAN"].sValue)
                                nCheckState = 1;
                            else
                                nCheckState = 4;
                        }
                    }
                    else
                    {
                        // Otherwise only an empty stored IBAN or BIC is filled.
                        if (sIBAN.bIsNotNullOrEmpty() && rsSQL["BankIBAN"].sValue.bIsNullOrEmpty())
                            sSQL = "BankIBAN=" + sIBAN.gs2Sql();
                        if (bGetBIC && rsSQL["BankBIC"].sValue.bIsNullOrEmpty() && s1.bIsNotNullOrEmpty())
                        {
                            if (sSQL.bIsNotNullOrEmpty()) sSQL = sSQL + ", ";
                            sSQL = sSQL + "BankBIC=" + s1.gs2Sql();
                        }

                        if (sIBAN.bIsNotNullOrEmpty())
                        {
                            if (sIBAN == rsSQL["BankIBAN"].sValue)
                                nCheckState = 1;
                            else
                                nCheckState = 2;
                        }
                    }

                    // sSQL holds just the SET list for tdBankDataS, and when no field qualified it
                    // stays empty and no update runs.
                    if (sSQL.bIsNotNullOrEmpty())
                        DataMethods2.glDBUpdate(oClientInfo, "tdBankDataS", sSQL, "BankDataID=" + nBankDataID);
                }
                else
                {
                    if (sIBAN.bIsNotNullOrEmpty())
                    {
                        if (sIBAN == rsSQL["BankIBAN"].sValue)
                            nCheckState = 1;
                        else
                            nCheckState = 2;
                    }
                }

                // The original BIC and IBAN come from rsSQL, which was read before any update, so
                // the log keeps the old values beside the new ones.
                sSQL = "INSERT INTO tdIBANBatchPos(PosID, BatchID, BankDataID, BankDataType, BankNumber," +
                       " AccountNumber, BICOrig, IBANOrig, BICNew, IBANNew, CheckState) " +
                       " VALUES(" + nPosID + ", " + nBatchID + ", " + nBankDataID + ", 1," +
                       sBankNumber.gs2Sql() + ", " + rsSQL["BankAccountNumber"].sValue.gs2Sql() + ", " +
                       rsSQL["BankBIC"].sValue.gs2Sql() + ", " + rsSQL["BankIBAN"].sValue.gs2Sql() + ", " +
                       s1.gs2Sql() + ", " + sIBAN.gs2Sql() + ", " + nCheckState + ")";
                DataMethods2.glDBExecute(oClientInfo, sSQL);
            }

            return true;
        }

        /// <summary>
        /// The batch and close hooks do no work here.
        /// </summary>
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }
    }
}
