/*
 * Reads a camt.053 bank-to-customer statement (message version 001.04) into the generated Document
 * object graph and turns its first statement into a list of DynamicObject rows for accounting
 * import. The constructors deserialize from a file, a stream or an XML wrapper, or take a Document
 * that is already built. InitSettings decides whether charge records become rows of their own.
 * ParameterList builds the rows once, on its first call, through getParameters, which also fills
 * the closing and previous closing balances, so ClosingBooked and PreviouslyClosedBooked stay null
 * until then. Account holds the parsed IBAN, bank number and account number for the statement
 * account and for counterparties.
 */
using dorrador.TalsaLor.Accounting.AccountingImport.Camt05300104;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>
    /// Every member reads only Stmt[0], so any further statements in the same message are ignored.
    /// </summary>
    public class Camt053_001_04 : IDocument
    {
        /// <summary>
        /// The deserialized message; all header properties and the row building read from it.
        /// </summary>
        private Document moDocument = null;

        /// <summary>
        /// Cache of built rows; null means ParameterList has not run yet.
        /// </summary>
        private List<DynamicObject> moParameters = null;

        private Account moBankAccount = null;

        private string msStatementName = null;

        private string msIdentification = null;

        /// <summary>
        /// DateTime.MinValue marks the date as not yet read.
        /// </summary>
        private DateTime mdtStatementDate = DateTime.MinValue;

        private XmlSerializer mserializer = null;

        /// <summary>
        /// Set only by InitSettings. While false, same-currency charges are folded into each row's
        /// amount; while true, each charge record gets its own row.
        /// </summary>
        private bool mbShowChargesDiscrete = false;

        /// <summary>
        /// Assigned only by mGetBalance from the CLBD and PRCD balances; if a balance type appears
        /// more than once, the last one wins.
        /// </summary>
        private decimal? closingBooked;
        private decimal? previouslyClosedBooked;

        /// <summary>
        /// Datum der Kontoauszugs
        /// </summary>
        public DateTime StatementDate
        {
            get
            {
                // Read lazily from the statement's creation time and cached; a creation time of
                // MinValue is read again on every call.
                if (mdtStatementDate == DateTime.MinValue)
                    mdtStatementDate = moDocument.BkToCstmrStmt.Stmt[0].CreDtTm;
                return mdtStatementDate;
            }
        }

        /// <summary>
        /// KontoauszugsName (BezeiChung)
        /// </summary>
        public string StatementName
        {
            get
            {
                if (msStatementName == null)
                    msStatementName = moDocument.BkToCstmrStmt.Stmt[0].Id;
                return msStatementName;
            }
        }
        /// <summary>
        /// LegalSequencenummer des Kontoauszuges
        /// </summary>
        public decimal DocumentNumber
        {
            get
            {
                // Prefers the legal sequence number when its Specified flag is set, otherwise
                // returns the electronic sequence number.
                if (moDocument.BkToCstmrStmt.Stmt[0].LglSeqNbSpecified)
                    return moDocument.BkToCstmrStmt.Stmt[0].LglSeqNb;
                else
                    return moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNb;
            }
        }
        /// <summary>
        /// Elektronische Sequencenummer des Kontoauszuges
        /// </summary>
        public decimal? ElectronicSequenceNumber
        {
            get
            {
                // The Specified flag tells an absent number from a real zero, because the decimal
                // field itself defaults to 0.
                if (moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNbSpecified)
                    return moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNb;
                else
                    return null;
            }
        }

        /// <summary>
        /// Closingbooked des Kontoauszuges
        /// </summary>
        public decimal? ClosingBooked
        {
            // Null until ParameterList has run getParameters, and still null if the statement has
            // no CLBD balance with an amount.
            get { return closingBooked; }
        }

        public decimal? PreviouslyClosedBooked
        {
            get { return previouslyClosedBooked; }
        }

        /// <summary>
        /// Identifizierung des Kontoauszuges (MessageId + Erstelldatum)
        /// </summary>
        public string Identification
        {
            get
            {
                // Cached after it is first built; if MsgId is null and no creation date is set, it
                // stays null and is rebuilt on each call.
                if (msIdentification == null)
                {
                    msIdentification = moDocument.BkToCstmrStmt.GrpHdr.MsgId;
                    DateTime dt = moDocument.BkToCstmrStmt.GrpHdr.CreDtTm;
                    // A default creation date is left out; otherwise the date is appended in the
                    // current culture's default format after one space.
                    if (dt > DateTime.MinValue)
                        msIdentification += " " + dt.ToString();
                }
                return msIdentification;
            }
        }

        public string MsgId
        {
            get { return moDocument.BkToCstmrStmt.GrpHdr.MsgId; }
        }

        /// <summary>
        /// Mandanteninternes Bankkonto
        /// </summary>
        public Account BankAccount
        {
            get
            {
                // Built once from the statement account's id; a missing account or id yields an
                // Account whose three parts are all empty strings.
                if (moBankAccount == null)
                {
                    CashAccount25 oCashAccount = moDocument.BkToCstmrStmt.Stmt[0].Acct;
                    AccountIdentification4Choice oId = null;
                    if (oCashAccount != null)
                        oId = oCashAccount.Id;
                    moBankAccount = mGetAccount(oId);
                }
                return moBankAccount;
            }
        }

        /// <summary>
        /// Muss als erstes aufgerufen werden
        /// </summary>
        public void InitSettings(ClientInfo oClientInfo)
        {
            // The flag is the negation of the NotShowChargesDiscrete setting for the client's
            // division, with false passed as the default argument. Call this before ParameterList,
            // because rows are built once and cached with whatever flag value is current at that
            // time.
            mbShowChargesDiscrete = !DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='NotShowChargesDiscrete' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

        }

        /// <summary>
        /// StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8; the
        /// serializer here gets no default namespace, unlike the overloads that take
        /// sDefaultNamespace.
        /// </summary>
        public Camt053_001_04(string sFileName)
        {
            // Create an instance of the XmlSerializer specifying the type.
            using (TextReader textReader = new StreamReader(sFileName))
            {
                mserializer = new XmlSerializer(typeof(Document));
                moDocument = mserializer.Deserialize(textReader) as Document;
            }
        }
        /// <summary>
        /// A serializer passed in by the caller can be reused across many files instead of being
        /// built for each one.
        /// </summary>
        public Camt053_001_04(string sFileName, XmlSerializer serializer)
        {
            mserializer = serializer;
            using (TextReader textReader = new StreamReader(sFileName))
            {
                moDocument = mserializer.Deserialize(textReader) as Document;
            }
        }
        public Camt053_001_04(string sFileName, string sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Document), sDefaultNamespace);
            using (TextReader textReader = new StreamReader(sFileName))
            {
                moDocument = mserializer.Deserialize(textReader) as Document;
            }
        }
        /// <summary>
        /// Deserialization reads from the stream's current position, so the caller must rewind it
        /// first; the stream is not disposed here and stays owned by the caller.
        /// </summary>
        public Camt053_001_04(MemoryStream ms, string sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Document), sDefaultNamespace);
            moDocument = mserializer.Deserialize(ms) as Document;
        }
        public Camt053_001_04(MemoryStream ms, XmlSerializer serializer)
        {
            mserializer = serializer;
            moDocument = mserializer.Deserialize(ms) as Document;
        }

        /// <summary>
        /// No parsing happens here; the given document is used as it is, and its rows are still
        /// built lazily.
        /// </summary>
        public Camt053_001_04(Document document, XmlSerializer serializer)
        {
            moDocument = document;
            mserializer = serializer;
        }
        public Camt053_001_04(Document document, string sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Document), sDefaultNamespace);
            moDocument = document;
        }
        public Camt053_001_04(XmlDocument oXML)
        {

            // The root element's xmlns value becomes the default namespace, so the file's own
            // namespace is accepted; the XML text is then encoded as UTF-8 bytes to feed the
            // deserializer.
            string dn = oXML.documentElement.getAttribute("xmlns");
            mserializer = new XmlSerializer(typeof(Document), dn);
            using (MemoryStream ms = new MemoryStream((new UTF8Encoding()).GetBytes(oXML.xml)))
            {
                moDocument = mserializer.Deserialize(ms) as Document;
            }


        }
        /// <summary>
        /// Writes the Camt053 to disk
        /// </summary>
        /// <param name="sFileName">Target file path</param>
        /// <returns>true on success</returns>
        public bool bWrite(string sFileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Document));
            using (TextWriter textWriter = new StreamWriter(sFileName))
            {
                serializer.Serialize(textWriter, moDocument);
            }
            return true;
        }
        private Account mGetAccount(AccountIdentification4Choice oId)
        {
            string sIBAN = string.Empty;
            string sAccountNumber = string.Empty;
            string sBankNumber = string.Empty;

            // A null id, meaning no account was given, leaves all three parts empty.
            if (oId != null)
            {
                Type t = oId.Item.GetType();
                // The IBAN choice arrives as a plain string, so the type name is compared
                // case-insensitively to "string".
                if (t.Name.ToLower() == "string")
                {
                    sIBAN = oId.Item.ToString();
                }
                else if (oId.Item is GenericAccountIdentification1)
                {
                    GenericAccountIdentification1 gid = oId.Item as GenericAccountIdentification1;
                    // A generic id of the form "bank/account" is split. For example, "12345678/42"
                    // gives the bank number "12345678", and the trimmed second part goes through
                    // glCLong and back to text to become the account number.
                    string[] aSplit = StringFunctions.Split(gid.Id, "/");
                    if (aSplit.Length > 1)
                    {
                        sBankNumber = aSplit[0].Trim();
                        sAccountNumber = DataTypeFunctions.glCLong(aSplit[1].Trim()).ToString();
                    }
                    else
                    {
                        // A generic id without a slash is stored in the IBAN slot.
                        sIBAN = aSplit[0].Trim();
                    }
                }
            }
            // Any other Item type leaves all three parts empty.
            Account oAccount = new Account(sIBAN, sAccountNumber, sBankNumber);
            return oAccount;
        }
        private void mGetBalance()
        {
            // Only balances whose type is a BalanceType12Code count; proprietary balance types are
            // skipped.
            CashBalance3[] oBalances = moDocument.BkToCstmrStmt.Stmt[0].Bal;
            BalanceType12Code oType = 0;
            if (oBalances != null)
            {
                foreach (CashBalance3 oBalance in oBalances)
                {

                    if (
                            oBalance.Tp != null
                            && oBalance.Tp.CdOrPrtry != null
                            && ((oBalance.Tp.CdOrPrtry.Item) is BalanceType12Code)
                        )
                    {
                        oType = (BalanceType12Code)oBalance.Tp.CdOrPrtry.Item;

                        if (oType == BalanceType12Code.CLBD)
                        {
                            if (oBalance.Amt != null)
                                closingBooked = oBalance.Amt.Value;
                        }
                        else if (oType == BalanceType12Code.PRCD)
                        {
                            if (oBalance.Amt != null)
                                previouslyClosedBooked = oBalance.Amt.Value;
                        }

                    }
                }
            }
        }
        private List<DynamicObject> getParameters()
        {
            // The balances are refreshed first, which is why the balance properties depend on
            // ParameterList having run.
            mGetBalance();

            // The field gets a fresh list before any rows exist, because mSetParameters and
            // mSetMainParameters append to moParameters instead of returning rows.
            moParameters = new List<DynamicObject>();
            ReportEntry4[] oEntries = moDocument.BkToCstmrStmt.Stmt[0].Ntry;
            // A statement without entries yields an empty list, which is cached like any other
            // result.
            if (oEntries == null)
                return moParameters;

            foreach (ReportEntry4 oReportEntry in oEntries)
            {
                // Entries whose status is not the zero member of the status enum are skipped
                // entirely.
                if (oReportEntry.Sts != 0)
                {
                    continue;
                }
                // An entry without usable transaction details becomes a single row built from its
                // own data; otherwise each transaction becomes a row.
                if (mbSetMainParameters(oReportEntry))
                {

                    // With discrete charges, each charge record adds a row ahead of the main row;
                    // an entry with two charge records gives three rows.
                    if (mbShowChargesDiscrete)
                    {
                        Charges4 oCharges = oReportEntry.Chrgs;
                        if (oCharges != null && oCharges.Rcrd != null)
                        {
                            foreach (ChargesRecord2 oChargesRecord in oCharges.Rcrd)
                            {
                                mSetMainParameters(oReportEntry, oChargesRecord);
                            }
                        }
                    }
                    mSetMainParameters(oReportEntry, null);
                }
                else
                {
                    // Reached only when NtryDtls is non-null and every detail has TxDtls, so these
                    // nested loops never iterate a null array.
                    foreach (EntryDetails3 oDetail in oReportEntry.NtryDtls)
                    {

                        foreach (EntryTransaction4 oEntryTransaction in oDetail.TxDtls)
                        {
                            if (mbShowChargesDiscrete)
                            {
                                Charges4 oCharges = oEntryTransaction.Chrgs;
                                if (oCharges != null && oCharges.Rcrd != null)
                                {
                                    foreach (ChargesRecord2 oChargesRecord in oCharges.Rcrd)
                                    {
                                        mSetParameters(oReportEntry, oEntryTransaction, oChargesRecord);
                                    }
                                }
                            }
                            mSetParameters(oReportEntry, oEntryTransaction, null);
                        }

                    }
                }
            }
            return moParameters;
        }
        /// <summary>
        /// Returns true when the entry has no details array or at least one detail without
        /// transactions, and false only when every detail lists transactions. An empty NtryDtls
        /// array also gives false, so such an entry produces no rows.
        /// </summary>
        private bool mbSetMainParameters(ReportEntry4 oReportEntry)
        {
            if (oReportEntry.NtryDtls == null)
                return true;
            foreach (EntryDetails3 oDetail in oReportEntry.NtryDtls)
            {
                if (oDetail.TxDtls == null)
                    return true;
            }
            return false;
        }
        private void mSetDates(DynamicObject oParameters, ReportEntry4 oReportEntry)
        {
            // The Item of each date choice is stored as it is, whether it holds a date or a date
            // and time.
            oParameters.set_Prop("BookingDate", oReportEntry.BookgDt.Item);
            oParameters.set_Prop("ValutaDate", oReportEntry.ValDt.Item);
        }
        private void mSetValuePayed(DynamicObject oParameters, ReportEntry4 oReportEntry, EntryTransaction4 oEntryTransaction, ChargesRecord2 oCharge)
        {
            string sCurrUnit = string.Empty;
            decimal dValue = 0;
            ActiveOrHistoricCurrencyAndAmount oAmount;
            // A charge row takes its amount and currency from the charge record only when that
            // amount is present and non-zero; otherwise the fallbacks below apply.
            if (oCharge != null)
            {
                oAmount = oCharge.Amt;
                if (oAmount != null && oAmount.Value != decimal.Zero)
                {
                    sCurrUnit = oAmount.Ccy;
                    dValue = oAmount.Value;
                }
            }
            if (string.IsNullOrEmpty(sCurrUnit))
            {
                if (oEntryTransaction != null)
                {
                    // Within AmtDtls the instructed amount is preferred over the transaction
                    // amount, and the transaction's own Amt is tried last.
                    AmountAndCurrencyExchange3 oACE = oEntryTransaction.AmtDtls;
                    oAmount = null;
                    if (oACE != null)
                    {
                        AmountAndCurrencyExchangeDetails3 oACED = oACE.InstdAmt;
                        if (oACED == null)
                            oACED = oACE.TxAmt;
                        if (oACED != null)
                            oAmount = oACED.Amt;
                    }
                    if (oAmount == null)
                        oAmount = oEntryTransaction.Amt;
                    if (oAmount != null)
                    {
                        sCurrUnit = oAmount.Ccy;
                        dValue = oAmount.Value;

                        // Example: a transaction of 100.00 EUR with charges of 2.50 EUR and 1.00
                        // USD gives 102.50, because the USD charge fails the exact currency-string
                        // match.
                        if (!mbShowChargesDiscrete)
                        {
                            Charges4 oCharges = oEntryTransaction.Chrgs;
                            if (oCharges != null && oCharges.Rcrd != null)
                            {
                                foreach (ChargesRecord2 oChargesRecord in oCharges.Rcrd)
                                {
                                    oAmount = oChargesRecord.Amt;
                                    if (oAmount != null && oAmount.Ccy == sCurrUnit)
                                    {
                                        dValue += oAmount.Value;
                                    }
                                }
                            }
                        }

                    }
                }
                // Main rows, which have no transaction, and transactions without any amount fall
                // back to the entry amount.
                if (string.IsNullOrEmpty(sCurrUnit))
                {
                    oAmount = oReportEntry.Amt;
                    if (oAmount != null)
                    {
                        sCurrUnit = oAmount.Ccy;
                        dValue = oAmount.Value;

                        if (!mbShowChargesDiscrete)
                        {
                            Charges4 oCharges = oReportEntry.Chrgs;
                            if (oCharges != null && oCharges.Rcrd != null)
                            {
                                foreach (ChargesRecord2 oChargesRecord in oCharges.Rcrd)
                                {
                                    oAmount = oChargesRecord.Amt;
                                    if (oAmount != null && oAmount.Ccy == sCurrUnit)
                                    {
                                        dValue += oAmount.Value;
                                    }
                                }
                            }
                        }
                        else if (oReportEntry.Chrgs == null && oEntryTransaction != null)
                        {
                            Charges4 oCharges = oEntryTransaction.Chrgs;
                            if (oCharges != null && oCharges.Rcrd != null)
                            {
                                foreach (ChargesRecord2 oChargesRecord in oCharges.Rcrd)
                                {
                                    oAmount = oChargesRecord.Amt;
                                    if (oAmount != null && oAmount.Ccy == sCurrUnit)
                                    {
                                        dValue -= oAmount.Value;
                                    }
                                }
                            }
                        }

                    }
                }
            }

            // The sign comes from the entry and is applied last, charge rows included; a debit of
            // 50.00 is stored as -50.00.
            if (oReportEntry.CdtDbtInd == CreditDebitCode.DBIT)
                dValue *= decimal.MinusOne;
            oParameters.set_Prop("ValuePayed", dValue);
            oParameters.set_Prop("CurrUnit", sCurrUnit);
        }

        /// <summary>
        /// Builds one transaction row from the entry's dates and sign, the amount chosen by
        /// mSetValuePayed, the reference texts and the counterparty, then appends it to
        /// moParameters.
        /// </summary>
        private void mSetParameters(ReportEntry4 oReportEntry, EntryTransaction4 oEntryTransaction, ChargesRecord2 oCharge)
        {
            DynamicObject oParameters = new DynamicObject();

            mSetDates(oParameters, oReportEntry);

            mSetValuePayed(oParameters, oReportEntry, oEntryTransaction, oCharge);

            mSetRefText(oParameters, oReportEntry, oEntryTransaction);

            mSetAccount(oParameters, oEntryTransaction, oReportEntry.CdtDbtInd);

            moParameters.Add(oParameters);
        }
        /// <summary>
        /// An entry-level row gets no counterparty fields and no CreditDebitFlag; RefText and
        /// PaymentRefInfo come straight from the entry.
        /// </summary>
        private void mSetMainParameters(ReportEntry4 oReportEntry, ChargesRecord2 oCharge)
        {
            DynamicObject oParameters = new DynamicObject();

            mSetDates(oParameters, oReportEntry);

            mSetValuePayed(oParameters, oReportEntry, null, oCharge);

            oParameters.set_Prop("RefText", oReportEntry.AddtlNtryInf);
            oParameters.set_Prop("PaymentRefInfo", oReportEntry.AcctSvcrRef);

            moParameters.Add(oParameters);
        }

        private void mSetRefText(DynamicObject oParameters, ReportEntry4 oReportEntry, EntryTransaction4 oEntryTransaction)
        {
            StringBuilder sbRefText = new StringBuilder();
            RemittanceInformation7 oRemi = null;
            if (oEntryTransaction != null)
            {
                oRemi = oEntryTransaction.RmtInf;
                TransactionReferences3 oRefs = oEntryTransaction.Refs;
                if (oRefs != null)
                    oParameters.set_Prop("PaymentRefInfo", oRefs.AcctSvcrRef);
            }
            if (oRemi != null)
            {
                // Unstructured lines are joined without a separator and followed by one space;
                // structured information is read only when there are no unstructured lines.
                if (oRemi.Ustrd != null)
                {
                    foreach (string s in (oRemi.Ustrd))
                        sbRefText.Append(s);
                    sbRefText.Append(" ");
                }
                else if (oRemi.Strd != null)
                {
                    foreach (StructuredRemittanceInformation9 oStruc in oRemi.Strd)
                    {
                        if (oStruc != null)
                        {
                            if (oStruc.AddtlRmtInf != null)
                            {
                                foreach (string s in oStruc.AddtlRmtInf)
                                    sbRefText.Append(s);
                                sbRefText.Append(" ");
                            }
                            // Each creditor reference is followed by a space so that consecutive
                            // structured blocks stay separated.
                            if (oStruc.CdtrRefInf != null && oStruc.CdtrRefInf.Ref != null)
                                sbRefText.Append(oStruc.CdtrRefInf.Ref + " ");
                        }
                    }

                }
            }
            if (string.IsNullOrEmpty(oParameters.get_sProp("PaymentRefInfo", "")))
                oParameters.set_Prop("PaymentRefInfo", oReportEntry.AcctSvcrRef);
            // The entry's additional information always ends the text. For example, unstructured
            // lines "Invoice 1" and "23" with "SEPA" give "Invoice 123 SEPA"; a null value appends
            // nothing.
            sbRefText.Append(oReportEntry.AddtlNtryInf);
            oParameters.set_Prop("RefText", sbRefText.ToString());

        }
        private void mSetAccount(DynamicObject oParameters, EntryTransaction4 oEntryTransaction, CreditDebitCode lCdtDbtInd)
        {
            TransactionParties3 oTParties = null;
            if (oEntryTransaction != null)
                oTParties = oEntryTransaction.RltdPties;
            // Without a transaction or related parties, neither the From* fields nor
            // CreditDebitFlag are set.
            if (oTParties == null)
                return;

            CashAccount24 oCashAccount;
            PartyIdentification43 oCdtr, oUltmtCdtr;

            switch (lCdtDbtInd)
            {
                // On a debit the counterparty is the creditor side; a credit or any other code
                // uses the debtor side.
                case CreditDebitCode.DBIT:
                    {
                        oCashAccount = oTParties.CdtrAcct;
                        oCdtr = oTParties.Cdtr;
                        oUltmtCdtr = oTParties.UltmtCdtr;
                        break;
                    }
                case CreditDebitCode.CRDT:
                default:
                    {
                        oCashAccount = oTParties.DbtrAcct;
                        oCdtr = oTParties.Dbtr;
                        oUltmtCdtr = oTParties.UltmtDbtr;
                        break;
                    }
            }
            // The direction enum is converted with glCInt so that the flag is stored as an
            // integer.
            oParameters.set_Prop("CreditDebitFlag", DataTypeFunctions.glCInt(lCdtDbtInd));

            if (oCashAccount != null)
            {
                Account oAccount = mGetAccount(oCashAccount.Id);
                oParameters.set_Prop("FromBankIBAN", oAccount.sIBAN);
                oParameters.set_Prop("FromBankAccountNumber", oAccount.sAccountNumber);
                oParameters.set_Prop("FromBankNumber", oAccount.sBankNumber);
            }
            // FromName1 takes the direct party's name and FromName2 the ultimate party's name,
            // each only when that party is present.
            if (oCdtr != null)
                oParameters.set_Prop("FromName1", oCdtr.Nm);
            if (oUltmtCdtr != null)
                oParameters.set_Prop("FromName2", oUltmtCdtr.Nm);
        }

        #region IDocument Members

        /// <summary>
        /// Rows are built on the first call and cached, so later calls return the same list even if
        /// InitSettings changed the flag in between.
        /// </summary>
        List<DynamicObject> IDocument.ParameterList(ClientInfo oClientInfo)
        {
            if (moParameters == null)
                moParameters = getParameters();
            return moParameters;
        }

        #endregion
    }

    /// <summary>
    /// Immutable holder of the three account parts; any of them may be an empty string, as
    /// mGetAccount produces.
    /// </summary>
    public class Account
    {
        private string msIBAN = null;
        private string msAccountNumber = null;
        private string msBankNumber = null;

        public string sIBAN
        {
            get { return msIBAN; }
        }
        public string sAccountNumber
        {
            get { return msAccountNumber; }
        }
        public string sBankNumber
        {
            get { return msBankNumber; }
        }

        public Account(string sIBAN, string sAccountNumber, string sBankNumber)
        {
            msIBAN = sIBAN;
            msAccountNumber = sAccountNumber;
            msBankNumber = sBankNumber;
        }

        /// <summary>
        /// Lists only the non-empty parts, for example "(BLZ:12345678,Account:42)" when the IBAN is
        /// empty, with the trailing comma trimmed. If all three parts are empty, it falls back to
        /// the base type name.
        /// </summary>
        public override string ToString()
        {
            string s = string.Empty;
            if (!string.IsNullOrEmpty(msIBAN))
                s += "IBAN:" + msIBAN + ",";
            if (!string.IsNullOrEmpty(msBankNumber))
                s += "BLZ:" + msBankNumber + ",";
            if (!string.IsNullOrEmpty(msAccountNumber))
                s += "Account:" + msAccountNumber + ",";
            if (string.IsNullOrEmpty(s))
                return base.ToString();
            return "(" + s.TrimEnd(new char[] { ',' }) + ")";
        }
    }

}
