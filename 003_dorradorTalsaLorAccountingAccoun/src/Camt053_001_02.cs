/*
 * Reads an ISO 20022 camt.053.001.02 bank statement into a Camt05300102.Document through
 * XmlSerializer, exposes header values of the first statement, and turns its booked entries into
 * DynamicObject parameter sets for the IDocument import. The constructors only set the serializer
 * and the document; the properties read Stmt[0] when first accessed and several cache what they
 * read. IDocument.ParameterList calls getParameters once, which loads a client setting, reads the
 * balances, then walks every BOOK entry, producing one parameter set per entry or per transaction
 * detail, plus one per charge when charges are shown discretely. mSetDates, mSetValuePayed,
 * mSetRefText and mSetAccount each fill named properties on the same DynamicObject. The serializer
 * kept in mserializer is reused by bWrite and ToXmlString to write the document back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>
    /// Klasse für die Camt05300102.Document, die eigentliche serialisierte Klasse.
    /// </summary>
    public class Camt053_001_02 : IDocument
    {
        /// <summary>
        /// Die serialisierte Klasse camt.053.001.02.
        /// </summary>
        private Camt05300102.Document moDocument;
        /// <summary>
        /// Built on first access of the XmlSerializerNamespaces property and kept afterwards.
        /// </summary>
        private XmlSerializerNamespaces mXmlSerializerNamespaces;
        /// <summary>
        /// The constructors either build this or take it from the caller; bWrite and ToXmlString
        /// use it too, so it must fit the document type.
        /// </summary>
        private XmlSerializer mserializer;
        /// <summary>
        /// Result cache for ParameterList: null until the first call, then the same list is
        /// returned on every later call.
        /// </summary>
        private List<DynamicObject> moParameters;
        private Account moBankAccount;
        private string msStatementName;
        private string msIdentification;
        private DateTime mdtStatementDate;
        /// <summary>
        /// True unless the client setting NotShowChargesDiscrete is set. When true, each charge
        /// becomes its own parameter set and charges are not added into the amounts.
        /// </summary>
        private Boolean mbShowChargesDiscrete;
        /// <summary>
        /// Set only by mGetBalance, which runs inside getParameters, so both balances stay null
        /// until ParameterList has run, or if the statement has no matching balance.
        /// </summary>
        private decimal? closingBooked;
        private decimal? previouslyClosedBooked;

        public XmlSerializerNamespaces XmlSerializerNamespaces
        {
            get
            {
                // Created once, mapping the empty prefix to the camt.053.001.02 namespace URN, so
                // serialized elements need no prefix.
                if (mXmlSerializerNamespaces == null)
                {
                    mXmlSerializerNamespaces = new XmlSerializerNamespaces();
                    mXmlSerializerNamespaces.Add("", "urn:iso:std:iso:20022:tech:xsd:camt.053.001.02");
                }
                return mXmlSerializerNamespaces;
            }
        }

        public DateTime StatementDate
        {
            get
            {
                // DateTime.MinValue marks the value as not yet loaded, so a date that resolves to
                // MinValue is read again on each access. Only the first statement, Stmt[0], is
                // consulted.
                if (mdtStatementDate == DateTime.MinValue)
                {
                    mdtStatementDate = BankRecords.mdtGetDate(moDocument.BkToCstmrStmt.Stmt[0].CreDtTm);
                }
                return mdtStatementDate;
            }
        }

        public string StatementName
        {
            get
            {
                // Cached after the first read; a null Id is looked up again on the next access.
                if (msStatementName == null)
                    msStatementName = moDocument.BkToCstmrStmt.Stmt[0].Id;
                return msStatementName;
            }
        }

        public decimal DocumentNumber
        {
            get
            {
                // Prefers LglSeqNb when its Specified flag is set; otherwise it returns
                // ElctrncSeqNb without checking that field's own Specified flag.
                if (moDocument.BkToCstmrStmt.Stmt[0].LglSeqNbSpecified)
                {
                    return moDocument.BkToCstmrStmt.Stmt[0].LglSeqNb;
                }
                else
                {
                    return moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNb;
                }
            }
        }

        public decimal? ElectronicSequenceNumber
        {
            get
            {
                // Unlike DocumentNumber, returns null when the element was not specified, instead
                // of the field's default value.
                if (moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNbSpecified)
                {
                    return moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNb;
                }
                else
                {
                    return null;
                }
            }
        }

        public decimal? ClosingBooked
        {
            get
            {
                // Stays null until ParameterList has triggered mGetBalance.
                return closingBooked;
            }
        }

        public decimal? PreviouslyClosedBooked
        {
            get
            {
                return previouslyClosedBooked;
            }
        }

        public string MsgId
        {
            get
            {
                // Read directly from the group header each time, without caching.
                return moDocument.BkToCstmrStmt.GrpHdr.MsgId;
            }
        }

        public string Identification
        {
            get
            {
                if (msIdentification == null)
                {
                    // The result is MsgId followed by a space and the header creation time,
                    // formatted by DateTime.ToString in the current culture. If that time resolves
                    // to MinValue, only MsgId is kept.
                    msIdentification = moDocument.BkToCstmrStmt.GrpHdr.MsgId;
                    DateTime dtCreDtDm = BankRecords.mdtGetDate(moDocument.BkToCstmrStmt.GrpHdr.CreDtTm);
                    if (dtCreDtDm > DateTime.MinValue)
                        msIdentification += " " + dtCreDtDm.ToString();
                }
                return msIdentification;
            }
        }

        public Account BankAccount
        {
            get
            {
                if (moBankAccount == null)
                {
                    // Acct may be absent; mGetAccount(null) then yields an Account whose three
                    // strings are all empty. The result is cached in moBankAccount.
                    Camt05300102.CashAccount20 lAccount = moDocument.BkToCstmrStmt.Stmt[0].Acct;
                    Camt05300102.AccountIdentification4Choice lID = null;
                    if (lAccount != null)
                        lID = lAccount.Id;
                    moBankAccount = mGetAccount(lID);
                }
                return moBankAccount;
            }
        }

        private void mInitSettings(ClientInfo oClientInfo)
        {
            // Reads SettingValue for NotShowChargesDiscrete and the client's division, with false
            // as the default. The negation means that when no setting exists, charges are shown
            // discretely.
            mbShowChargesDiscrete = !DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='NotShowChargesDiscrete' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString(), false);
        }

        /// <summary>
        /// Konstruktor mit Dateiname.
        /// </summary>
        public Camt053_001_02(string sFileName)
        {
            using (TextReader reader = new StreamReader(sFileName))
            {
                // The reader is disposed by the using block once deserialization finishes; later
                // members dereference moDocument directly.
                mserializer = new XmlSerializer(typeof(Camt05300102.Document));
                moDocument = mserializer.Deserialize(reader) as Camt05300102.Document;
            }
        }

        /// <summary>
        /// Konstruktor mit XML-Dokument: ersetzt den Konstruktor mit FileName.
        /// </summary>
        /// <param name="oXML">XmlDocument</param>
        public Camt053_001_02(dorrador.Sys.Xml.XmlDocument oXML)
        {
            // The root's xmlns attribute becomes the serializer's default namespace, so the
            // serializer expects whatever namespace the incoming document declares.
            string sNamepace = oXML.documentElement.getAttribute("xmlns");
            mserializer = new XmlSerializer(typeof(Camt05300102.Document), sNamepace);
            // The XML text is re-encoded to UTF-8 bytes so that the serializer can read it from a
            // stream.
            using (MemoryStream ms = new MemoryStream((new UTF8Encoding()).GetBytes(oXML.xml)))
            {
                moDocument = mserializer.Deserialize(ms) as Camt05300102.Document;
            }
        }

        public Camt053_001_02(string sFileName, XmlSerializer serializer)
        {
            // Takes a serializer built by the caller; the same instance is used later by bWrite
            // and ToXmlString.
            mserializer = serializer;
            using (TextReader reader = new StreamReader(sFileName))
            {
                moDocument = mserializer.Deserialize(reader) as Camt05300102.Document;
            }
        }

        public Camt053_001_02(String sFileName, String sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Camt05300102.Document), sDefaultNamespace);

            using (TextReader reader = new StreamReader(sFileName))
            {
                moDocument = mserializer.Deserialize(reader) as Camt05300102.Document;
            }
        }

        public Camt053_001_02(MemoryStream ms, XmlSerializer serializer)
        {
            mserializer = serializer;
            // Reads from the stream's current position. The stream is not disposed here, so it
            // stays owned by the caller.
            moDocument = mserializer.Deserialize(ms) as Camt05300102.Document;
        }

        public Camt053_001_02(MemoryStream ms, String sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Camt05300102.Document), sDefaultNamespace);

            moDocument = mserializer.Deserialize(ms) as Camt05300102.Document;
        }

        public Camt053_001_02(Camt05300102.Document document, XmlSerializer serializer)
        {
            // Wraps an already deserialized document without parsing anything.
            moDocument = document;
            mserializer = serializer;
        }

        public Camt053_001_02(Camt05300102.Document document, String sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Camt05300102.Document), sDefaultNamespace);
            moDocument = document;
        }

        public Boolean bWrite(string sFileName)
        {
            // StreamWriter creates or overwrites the file. The method returns true whenever it
            // completes, and errors surface as exceptions.
            using (TextWriter oWriter = new StreamWriter(sFileName))
            {
                mserializer.Serialize(oWriter, moDocument);
            }

            return true;
        }

        public String ToXmlString()
        {
            using (MemoryStream oMemoryStream = new MemoryStream())
            {
                using (XmlTextWriter xmlWriter = new XmlTextWriter(oMemoryStream, Encoding.UTF8))
                {
                    // Writes indented XML into memory, then decodes the collected bytes as UTF-8
                    // text.
                    xmlWriter.Formatting = System.Xml.Formatting.Indented;

                    mserializer.Serialize(xmlWriter, moDocument);
                    return Encoding.UTF8.GetString(((MemoryStream)xmlWriter.BaseStream).ToArray());
                }
            }
        }

        /// <summary>
        /// Gets the bank account number from the accIdent AccountIdentification object of camt.053.001.02
        /// two formats are valid: 
        /// 1. String (nothing specified in the XML file) which will be returned
        /// 2. GenericAccountIdentification1 object in this format: any string / int
        /// </summary>
        /// <param name="oId">Camt05300102.AccountIdentification4Choice</param>
        /// <returns>Account</returns>
        private Account mGetAccount(Camt05300102.AccountIdentification4Choice oId)
        {
            // All three parts start empty, so the Account never receives null strings even when
            // oId or its content gives nothing.
            String sIBAN = string.Empty;
            String sAccountNumber = string.Empty;
            String sBankNumber = String.Empty;

            if (oId != null)
            {
                Type typeOfObject = oId.Item.GetType();
                // A plain string choice, whose runtime type is System.String, is taken as the IBAN
                // as it stands.
                if (typeOfObject.Name.ToLower() == "string")
                    sIBAN = oId.Item.ToString();
                else
                {
                    // Any other Item type that is not GenericAccountIdentification1 leaves all
                    // three parts empty.
                    Camt05300102.GenericAccountIdentification1 lID = oId.Item as Camt05300102.GenericAccountIdentification1;
                    if (lID != null)
                    {
                        // Id is split on "/": "BANK/123" gives bank number "BANK" and an account
                        // number from "123" passed through glCLong and back to text. When there
                        // are more than one part, only the first two are used.
                        String[] sa = StringFunctions.Split(lID.Id, "/");
                        if (sa.Length > 1)
                        {
                            sBankNumber = sa[0].Trim();
                            sAccountNumber = DataTypeFunctions.glCLong(sa[1].Trim()).ToString();
                        }
                        else
                        {
                            // Without a "/", the whole trimmed Id is treated as an IBAN.
                            sIBAN = sa[0].Trim();
                        }
                    }
                }
            }

            return new Account(sIBAN, sAccountNumber, sBankNumber);
        }

        private void mGetBalance()
        {
            // Scans the balances of the first statement. Entries with no Tp or CdOrPrtry, or whose
            // choice item is not a BalanceType12Code, are skipped by the continue statements.
            Camt05300102.CashBalance3[] lBal = moDocument.BkToCstmrStmt.Stmt[0].Bal;
            Camt05300102.BalanceType12Code lType = default(Camt05300102.BalanceType12Code);
            if (lBal != null)
            {
                foreach (Camt05300102.CashBalance3 lB in lBal)
                {
                    if (lB.Tp != null && lB.Tp.CdOrPrtry != null)
                    {
                        Object obj2 = lB.Tp.CdOrPrtry.Item;
                        if (obj2 is Camt05300102.BalanceType12Code)
                        {
                            lType = (Camt05300102.BalanceType12Code)obj2;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }
                    // Only CLBD and PRCD are kept. If several balances carry the same code, the
                    // last one with an Amt wins, and a missing Amt leaves the earlier value in
                    // place.
                    if (lType == Camt05300102.BalanceType12Code.CLBD)
                    {
                        if (lB.Amt != null) closingBooked = lB.Amt.Value;
                    }
                    else if (lType == Camt05300102.BalanceType12Code.PRCD)
                    {
                        if (lB.Amt != null) previouslyClosedBooked = lB.Amt.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Interface IDocument:
        /// Parameterliste erstellen aus den ReportEntry-Objekten.
        /// </summary>
        /// <returns></returns>
        private List<DynamicObject> getParameters(ClientInfo oClientInfo)
        {
            // The setting has to be loaded before the loop, because mbShowChargesDiscrete decides
            // both the charge rows here and the netting in mSetValuePayed.
            mInitSettings(oClientInfo);
            mGetBalance();
            // Must exist before the loop, because mSetParameters and mSetMainParameters append
            // straight to this field.
            moParameters = new List<DynamicObject>();

            Camt05300102.ReportEntry2[] lReportEntries = moDocument.BkToCstmrStmt.Stmt[0].Ntry;
            // With no entries, an empty list is returned rather than null, so ParameterList still
            // caches it.
            if (lReportEntries == null)
                return moParameters;

            foreach (Camt05300102.ReportEntry2 oReportEntry in lReportEntries)
            {
                // Only booked entries are imported; every other status is skipped.
                if (oReportEntry.Sts != Camt05300102.EntryStatus2Code.BOOK)
                {
                    continue;
                }
                // Entries without usable transaction details become a single entry-level row;
                // otherwise each TxDtls element becomes its own row.
                if (mbSetMainParameters(oReportEntry))
                {
                    // Charge rows come before the entry row. For example, an entry with two
                    // charges yields three parameter sets: two carrying the charge amounts, then
                    // one carrying the entry amount.
                    if (mbShowChargesDiscrete)
                    {
                        Camt05300102.ChargesInformation6[] lChrgs = oReportEntry.Chrgs;
                        if (lChrgs != null)
                        {
                            foreach (Camt05300102.ChargesInformation6 oCharge in lChrgs)
                            {
                                mSetMainParameters(oReportEntry, oCharge);
                            }
                        }
                    }
                    mSetMainParameters(oReportEntry, null);
                }
                else
                {
                    // Reached only when NtryDtls is non-null and every element has TxDtls, because
                    // mbSetMainParameters returned false, so these loops meet no null arrays.
                    foreach (Camt05300102.EntryDetails1 oEntryDetails in oReportEntry.NtryDtls)
                    {
                        foreach (Camt05300102.EntryTransaction2 oEntryTransaction in oEntryDetails.TxDtls)
                        {
                            if (mbShowChargesDiscrete)
                            {
                                Camt05300102.ChargesInformation6[] lChrgs = oEntryTransaction.Chrgs;
                                if (lChrgs != null)
                                {
                                    foreach (Camt05300102.ChargesInformation6 oCharge in lChrgs)
                                    {
                                        mSetParameters(oReportEntry, oEntryTransaction, oCharge);
                                    }
                                }
                            }
                            // The transaction row follows its charge rows, as at the entry level.
                            mSetParameters(oReportEntry, oEntryTransaction, null);
                        }
                    }
                }
            }
            return moParameters;
        }

        private void mSetParameters(Camt05300102.ReportEntry2 oReportEntry, Camt05300102.EntryTransaction2 oEntryTransaction, Camt05300102.ChargesInformation6 oCharge)
        {
            // Builds one transaction-level row: dates from the parent entry, then amount,
            // reference text and counterparty taken from the transaction.
            DynamicObject oParameters = new DynamicObject();

            mSetDates(oParameters, oReportEntry);
            mSetValuePayed(oParameters, oReportEntry, oEntryTransaction, oCharge);
            mSetRefText(oParameters, oReportEntry, oEntryTransaction);
            mSetAccount(oParameters, oEntryTransaction, oReportEntry.CdtDbtInd);

            moParameters.Add(oParameters);
        }

        private Boolean mbSetMainParameters(Camt05300102.ReportEntry2 oReportEntry)
        {
            // Returns true when details are missing, or when any one detail lacks TxDtls. In that
            // case the whole entry becomes one row, even if other details hold transactions; for
            // example, two details where the second has null TxDtls give true.
            if (oReportEntry.NtryDtls == null)
                return true;
            foreach (Camt05300102.EntryDetails1 oEntryDetail in oReportEntry.NtryDtls)
            {
                if (oEntryDetail.TxDtls == null)
                    return true;
            }
            return false;
        }

        private void mSetMainParameters(Camt05300102.ReportEntry2 oReportEntry, Camt05300102.ChargesInformation6 oCharge)
        {
            // An entry-level row carries no counterparty data. RefText is AddtlNtryInf alone, and
            // PaymentRefInfo is the entry's AcctSvcrRef.
            DynamicObject oParameters = new DynamicObject();

            mSetDates(oParameters, oReportEntry);
            mSetValuePayed(oParameters, oReportEntry, null, oCharge);

            oParameters.set_Prop("RefText", oReportEntry.AddtlNtryInf);
            oParameters.set_Prop("PaymentRefInfo", oReportEntry.AcctSvcrRef);
            moParameters.Add(oParameters);
        }

        private void mSetDates(DynamicObject oParameters, Camt05300102.ReportEntry2 oReportEntry)
        {
            // BookgDt and ValDt are choices; Item holds whichever date form the XML used and is
            // stored as it stands. Both elements must be present.
            oParameters.set_Prop("BookingDate", oReportEntry.BookgDt.Item);
            oParameters.set_Prop("ValutaDate", oReportEntry.ValDt.Item);
        }

        private void mSetValuePayed(DynamicObject oParameters, Camt05300102.ReportEntry2 oReportEntry, Camt05300102.EntryTransaction2 oEntryTransaction, Camt05300102.ChargesInformation6 oCharge)
        {           
            String sCurrUnit = String.Empty;
            decimal dValuePayed = new decimal();
            Camt05300102.ActiveOrHistoricCurrencyAndAmount lSource;

            // On a charge row, a non-zero charge amount is used. A zero or missing charge leaves
            // sCurrUnit empty, so the row falls through and takes the transaction or entry amount
            // instead.
            if (oCharge != null)
            {
                lSource = oCharge.Amt;
                if (lSource != null && lSource.Value != decimal.Zero)
                {
                    sCurrUnit = lSource.Ccy;
                    dValuePayed = lSource.Value;
                }
            }

            if (String.IsNullOrEmpty(sCurrUnit))
            {
                // Amouts: given in Transaction or ReportEntry
                if (oEntryTransaction != null)
                {
                    Camt05300102.AmountAndCurrencyExchange3 lAmountDetails = oEntryTransaction.AmtDtls;
                    lSource = null;
                    if (lAmountDetails != null)
                    {
                        // InstdAmt is preferred over TxAmt.
                        Camt05300102.AmountAndCurrencyExchangeDetails3 lAmt = lAmountDetails.InstdAmt;
                        if (lAmt == null)
                            lAmt = lAmountDetails.TxAmt;
                        if (lAmt != null)
                            lSource = lAmt.Amt;
                    }

                    if (lSource != null)
                    {
                        sCurrUnit = lSource.Ccy;
                        dValuePayed = lSource.Value;
                        // When charges are not discrete, charges in the same currency are added to
                        // the amount and others are ignored. For example, 100.00 EUR with charges
                        // of 1.50 EUR and 2.00 USD gives 101.50.
                        if (!mbShowChargesDiscrete)
                        {
                            Camt05300102.ChargesInformation6[] lChrgs = oEntryTransaction.Chrgs;
                            if (lChrgs != null)
                            {
                                foreach (Camt05300102.ChargesInformation6 lChrg in lChrgs)
                                {
                                    lSource = lChrg.Amt;
                                    if (lSource != null && lSource.Ccy == sCurrUnit)
                                    {
                                        dValuePayed += lSource.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                // Falls back to the entry amount when there is no transaction or its amount
                // details gave nothing.
                if (String.IsNullOrEmpty(sCurrUnit))
                {
                    lSource = oReportEntry.Amt;
                    if (lSource != null)
                    {
                        sCurrUnit = lSource.Ccy;
                        dValuePayed = lSource.Value;
                        if (!mbShowChargesDiscrete)
                        {
                            Camt05300102.ChargesInformation6[] lChrgs = oReportEntry.Chrgs;
                            if (lChrgs != null)
                            {
                                foreach (Camt05300102.ChargesInformation6 lChrg in lChrgs)
                                {
                                    lSource = lChrg.Amt;
                                    if (lSource != null && lSource.Ccy == sCurrUnit)
                                    {
                                        dValuePayed += lSource.Value;
                                    }
                                }
                            }
                        }
                        else if (oReportEntry.Chrgs == null && oEntryTransaction != null && oEntryTransaction.Chrgs != null)
                        {
                            foreach (Camt05300102.ChargesInformation6 lChrg in oEntryTransaction.Chrgs)
                            {
                                lSource = lChrg.Amt;
                                if (lSource != null && lSource.Ccy == sCurrUnit)
                                {
                                    dValuePayed -= lSource.Value;
                                }
                            }
                        }
                    }
                }
            }

            // The sign is applied after all netting, so a DBIT of 101.50 becomes -101.50. If no
            // amount was found, the row carries 0 with an empty currency.
            if (oReportEntry.CdtDbtInd == Camt05300102.CreditDebitCode.DBIT)
                dValuePayed *= decimal.MinusOne;
            oParameters.set_Prop("ValuePayed", dValuePayed);
            oParameters.set_Prop("CurrUnit", sCurrUnit);
        }

        private void mSetRefText(DynamicObject oParameters, Camt05300102.ReportEntry2 oReportEntry, Camt05300102.EntryTransaction2 oEntryTransaction)
        {
            // RefText: built with Ustrd (Unstructured Remittance Information) or with Strd (Structured Remittance Information)
            // if the latter occurs, the builder takes the Container Reference Information Ref (CdtrRefInf) of every Strd element
            String sRefText = string.Empty;
            Camt05300102.RemittanceInformation5 lRmtInf = null;
            if (oEntryTransaction != null)
            {
                // The transaction's AcctSvcrRef is tried first as PaymentRefInfo.
                lRmtInf = oEntryTransaction.RmtInf;
                Camt05300102.TransactionReferences2 lRefs = oEntryTransaction.Refs;
                if (lRefs != null)
                    oParameters.set_Prop("PaymentRefInfo", lRefs.AcctSvcrRef);
            }
            if (lRmtInf != null)
            {
                if (lRmtInf.Ustrd != null)
                {
                    // Ustrd lines are joined without separators and followed by one space:
                    // ["Invoice 12", "Customer 7"] gives "Invoice 12Customer 7 ". Strd is used
                    // only when Ustrd is null.
                    foreach (String sUstrd in lRmtInf.Ustrd)
                        sRefText += sUstrd;
                    sRefText += " ";
                }
                else if (lRmtInf.Strd != null)
                {
                    foreach (Camt05300102.StructuredRemittanceInformation7 lStrd in lRmtInf.Strd)
                    {
                        if (lStrd != null)
                        {
                            if (lStrd.AddtlRmtInf != null)
                            {
                                // For each non-null Strd element, its AddtlRmtInf lines are joined
                                // and followed by a space, and then its CdtrRefInf.Ref is appended
                                // with a space.
                                foreach (String sAddtlRmtInf in lStrd.AddtlRmtInf)
                                    sRefText += sAddtlRmtInf;
                                sRefText += " ";
                            }
                            if (lStrd.CdtrRefInf != null && lStrd.CdtrRefInf.Ref != null)
                                sRefText += lStrd.CdtrRefInf.Ref + " ";
                        }
                    }
                }
            }
            // Falls back to the entry's AcctSvcrRef when the transaction had no reference or an
            // empty one.
            if (String.IsNullOrEmpty(oParameters.get_sProp("PaymentRefInfo", "")))  // some banks store payment reference as AccountSvcRef
                oParameters.set_Prop("PaymentRefInfo", oReportEntry.AcctSvcrRef);
            // The entry's AddtlNtryInf is appended last; if it is null, C# string concatenation
            // adds nothing.
            sRefText += oReportEntry.AddtlNtryInf;
            oParameters.set_Prop("RefText", sRefText);
        }

        private void mSetAccount(DynamicObject oParameters, Camt05300102.EntryTransaction2 oEntryTransaction, Camt05300102.CreditDebitCode lCdtDbtInd)
        {
            Camt05300102.TransactionParty2 lRltdPtys = null;
            if (oEntryTransaction != null)
                lRltdPtys = oEntryTransaction.RltdPties;
            // Without RltdPties the row gets no CreditDebitFlag and no counterparty fields.
            if (lRltdPtys == null)
                return;
            Camt05300102.CashAccount16 lAccount;            // the account where the amount comes from or goes to
            Camt05300102.PartyIdentification32 lParty;     // the person the account belongs to
            Camt05300102.PartyIdentification32 lParty2;    // alternative name
            // For a DBIT, the counterparty is the creditor side; any other indicator takes the
            // debtor side.
            switch(lCdtDbtInd)
            {
                case Camt05300102.CreditDebitCode.DBIT:
                    lAccount = lRltdPtys.CdtrAcct;
                    lParty = lRltdPtys.Cdtr;
                    lParty2 = lRltdPtys.UltmtCdtr;
                    break;
                default:
                    lAccount = lRltdPtys.DbtrAcct;
                    lParty = lRltdPtys.Dbtr;
                    lParty2 = lRltdPtys.UltmtDbtr;
                    break;
            }
            // The flag is the enum value converted with glCInt.
            oParameters.set_Prop("CreditDebitFlag", DataTypeFunctions.glCInt(lCdtDbtInd));
            if (lAccount != null)
            {
                // The counterparty account is parsed by the same rules as the statement account,
                // so a "bank/account" Id fills the number fields and any other Id fills
                // FromBankIBAN.
                Account lRltdPtyBank = mGetAccount(lAccount.Id);
                oParameters.set_Prop("FromBankIBAN", lRltdPtyBank.sIBAN);
                oParameters.set_Prop("FromBankAccountNumber", lRltdPtyBank.sAccountNumber);
                oParameters.set_Prop("FromBankNumber", lRltdPtyBank.sBankNumber);
            }
            if (lParty != null)
                oParameters.set_Prop("FromName1", lParty.Nm);
            // FromName2 takes the Nm of the ultimate party, and FromName1 the Nm of the direct
            // party.
            if (lParty2 != null)
                oParameters.set_Prop("FromName2", lParty2.Nm);
        }

        // <summary>
        /// Interface IDocument:
        /// Parameterliste erstellen aus den entry-Objekten.
        /// </summary>
        /// <returns></returns>
        List<DynamicObject> IDocument.ParameterList(ClientInfo oClientInfo)
        {
            // The list is built on the first call only. Later calls return the cached list, even
            // when given a different ClientInfo.
            if (moParameters == null)
            {
                moParameters = getParameters(oClientInfo);
            }
            return moParameters;
        }
    }
}
