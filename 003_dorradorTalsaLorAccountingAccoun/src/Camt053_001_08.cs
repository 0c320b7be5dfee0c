/*
 * Wraps a deserialized ISO 20022 camt.053.001.08 bank statement and turns its booked entries into
 * a list of DynamicObject rows for the accounting import. The constructors load the document from
 * a file, a stream, an XmlDocument or an existing object, and keep the serializer so that bWrite
 * and ToXmlString can write it back out. The header properties read only the first statement,
 * Stmt[0], and most of them cache their result in a field on first access. ParameterList calls
 * getParameters once, which works in this order: it reads the charges setting from the database,
 * fills the two balance fields, then walks each booked entry and emits one row per entry or per
 * transaction detail, with optional separate charge rows. ClosingBooked and PreviouslyClosedBooked
 * stay null until ParameterList has run.
 */
using System;
using System.IO;

using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using System.Xml.Serialization;

using System.Collections.Generic;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>
    ///   ISO 20022 Message Definition Report
    ///
    ///   StatementV08
    ///   camt.053.001.08
    ///   https://www.iso20022.org/catalogue-messages/additional-content-messages/bank-account-statement-camt05300108
    /// </summary>
    public class Camt053_001_08 : IDocument
    {
        /// <summary>
        /// The deserialized message. Every getter dereferences it and Stmt[0] without a null check,
        /// so a document left null by an "as" cast, or one with no statements, throws on first
        /// access.
        /// </summary>
        private Camt05300108.Document moDocument;

        private XmlSerializerNamespaces mXmlSerializerNamespaces;

        /// <summary>
        /// Returns the xml-Namespace of all XML-documents for these format
        /// </summary>

        public XmlSerializerNamespaces XmlSerializerNamespaces
        {
            get
            {
                // Built on first access and reused afterwards.
                if (mXmlSerializerNamespaces == null)
                {
                    mXmlSerializerNamespaces = new XmlSerializerNamespaces();
                    // The empty prefix makes the camt.053.001.08 namespace the default namespace,
                    // so serialized elements carry no prefix.
                    mXmlSerializerNamespaces.Add("", "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08");
                }
                return mXmlSerializerNamespaces;
            }
        }

        private XmlSerializer mserializer;

        /// <summary>
        /// Cached result of getParameters. Null means the rows have not been built yet, and
        /// ParameterList relies on this to build them only once.
        /// </summary>
        private List<DynamicObject> moParameters;
        private Account moBankAccount;
        private string msStatementName;
        private string msIdentification;
        private DateTime mdtStatementDate;

        /// <summary>
        /// Set by mInitSettings before any rows are built. When true, charges get rows of their own
        /// and are not folded into the transaction amounts.
        /// </summary>
        private bool mbShowChargesDiscrete;

        /// <summary>
        /// Both balance fields are written only by mGetBalance during getParameters, so they remain
        /// null before ParameterList is called and when the statement has no matching balance.
        /// </summary>
        private decimal? closingBooked;
        private decimal? previouslyClosedBooked;

        /// <summary>
        /// StatementDate = creation date of the statement
        /// </summary>
        public DateTime StatementDate
        {
            get
            {
                // DateTime.MinValue serves as the "not loaded" marker. If CreDtTm is itself
                // MinValue, the lookup simply repeats on each call.
                if (mdtStatementDate == DateTime.MinValue)
                    mdtStatementDate = moDocument.BkToCstmrStmt.Stmt[0].CreDtTm;

                return mdtStatementDate;
            }
        }

        /// <summary>
        /// StatementName = statement Id
        /// </summary>
        public string StatementName
        {
            get
            {
                // Null serves as the "not loaded" marker, so an absent Id is read again on every
                // call.
                if (msStatementName == null)
                    msStatementName = moDocument.BkToCstmrStmt.Stmt[0].Id;
                return msStatementName;
            }
        }


        /// <summary>
        /// Optional
        ///   Sequential number of the statement; unique for the account servicer;
        ///   increases by one for each statement the bank statement issue for the account.
        ///   occurrence: [0..1]
        ///
        ///   Falls back to the electronic sequence number.
        /// </summary>
        public decimal DocumentNumber
        {
            get
            {
                // The Specified flag is how XmlSerializer marks an optional value-type element as
                // present. When LglSeqNb is absent, ElctrncSeqNb is returned without checking its
                // own Specified flag.
                if (moDocument.BkToCstmrStmt.Stmt[0].LglSeqNbSpecified)
                    return moDocument.BkToCstmrStmt.Stmt[0].LglSeqNb;
                else
                    return moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNb;
            }
        }


        /// <summary>
        /// Sequential number of the statement as transmitted by the account servicer.
        /// </summary>
        public decimal? ElectronicSequenceNumber
        {
            get
            {
                // Unlike DocumentNumber, this property returns null when the element is absent
                // rather than the field's default value.
                if (moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNbSpecified)
                    return moDocument.BkToCstmrStmt.Stmt[0].ElctrncSeqNb;
                else
                    return null;
            }
        }

        public string MsgId
        {
            get { return moDocument.BkToCstmrStmt.GrpHdr.MsgId; }
        }

        public string Identification
        {
            get
            {
                if (msIdentification == null)
                {
                    // Identification is MsgId followed by a space and the group header's creation
                    // time, for example "MSG1 " plus the timestamp in the current culture's
                    // default DateTime format.
                    msIdentification = moDocument.BkToCstmrStmt.GrpHdr.MsgId;

                    DateTime dtCreated = moDocument.BkToCstmrStmt.GrpHdr.CreDtTm;
                    // The timestamp is left off when CreDtTm was absent and deserialized as
                    // DateTime.MinValue.
                    if (dtCreated > DateTime.MinValue)
                        msIdentification += " " + dtCreated;
                }
                return msIdentification;
            }
        }

        /// <summary>
        /// BankAccount 
        /// </summary>
        public Account BankAccount
        {
            get
            {
                if (moBankAccount == null)
                {
                    // Acct may be null. mGetAccount then receives null and returns an Account
                    // whose three parts are empty strings.
                    Camt05300108.CashAccount39 oAccount = moDocument.BkToCstmrStmt.Stmt[0].Acct;

                    Camt05300108.AccountIdentification4Choice oId = null;
                    if (oAccount != null)
                        oId = oAccount.Id;

                    moBankAccount = mGetAccount(oId);
                }
                return moBankAccount;
            }
        }

        /// <summary>
        /// Gets the closing balance. 
        /// </summary>
        public decimal? ClosingBooked
        {
            get { return closingBooked; }
        }

        /// <summary>
        /// Gets the previously closed balance. 
        /// </summary>
        public decimal? PreviouslyClosedBooked
        {
            get { return previouslyClosedBooked; }
        }

        /// <summary>
        /// Scans every balance of the first statement and picks out the two codes, compared
        /// case-insensitively. When a code occurs more than once, the last balance with an amount
        /// wins. CdtDbtInd is not applied here, so a DBIT closing balance like the sample below is
        /// stored as a positive amount.
        /// </summary>
        private void mGetBalance()
        {
            //    <CdtDbtInd>CRDT</CdtDbtInd>
            //    <Tp>
            //        <CdOrPrtry>
            //            <Cd>PRCD</Cd>
            //        </CdOrPrtry>
            //    </Tp>

            //    <CdtDbtInd>DBIT</CdtDbtInd>
            //    <Tp>
            //        <CdOrPrtry>
            //            <Cd>CLBD</Cd>
            //        </CdOrPrtry>
            //    </Tp>

            Camt05300108.CashBalance8[] aoBal = moDocument.BkToCstmrStmt.Stmt[0].Bal;

            if (aoBal != null)
            {
                for (int i = 0; i < aoBal.Length; i++)
                {
                    Camt05300108.CashBalance8 oBal = aoBal[i];
                    // Balances without a type or a code are ignored. Item holds whichever branch
                    // of the code-or-proprietary choice was present.
                    if (oBal.Tp != null && oBal.Tp.CdOrPrtry != null)
                    {
                        if (
                                string.Equals(oBal.Tp.CdOrPrtry.Item,
                                    "PRCD", StringComparison.OrdinalIgnoreCase)
                        )
                        {
                            if (oBal.Amt != null)
                                this.previouslyClosedBooked = oBal.Amt.Value;
                        }
                        else if (
                                string.Equals(oBal.Tp.CdOrPrtry.Item,
                                    "CLBD",
                                    StringComparison.OrdinalIgnoreCase)
                        )
                        {
                            if (oBal.Amt != null)
                                this.closingBooked = oBal.Amt.Value;
                        }
                    }
                }
            }
        }

        private void mInitSettings(ClientInfo oClientInfo)
        {
            // The setting is read for the client's current division, with false as the default. So
            // charges are shown as separate rows unless a NotShowChargesDiscrete row says
            // otherwise.
            mbShowChargesDiscrete = !DataMethods.gbGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='NotShowChargesDiscrete' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Constructor: reads from a file
        /// </summary>
        public Camt053_001_08(string sFileName)
        {

            using (TextReader oRdr = new StreamReader(sFileName))
            {
                // This serializer is created without a default namespace, unlike the overloads
                // that take sDefaultNamespace.
                mserializer = new XmlSerializer(typeof(Camt05300108.Document));
                // If the deserialized object is not a Camt05300108.Document, the "as" cast leaves
                // moDocument null, and the first property access then throws.
                moDocument = mserializer.Deserialize(oRdr) as Camt05300108.Document;
            }
        }

        /// <summary>
        /// Constructor: deserialized from XML string.
        /// </summary> 
        public Camt053_001_08(XmlDocument oXML)
        {
            // The root element's own xmlns value is used as the serializer's default namespace, so
            // the document is read against whatever namespace it declares.
            string ns = oXML.documentElement.getAttribute("xmlns");
            mserializer = new XmlSerializer(typeof(Camt05300108.Document), ns);

            // The XML text is re-encoded as UTF-8 bytes before deserialization.
            using (MemoryStream ms = new MemoryStream(new System.Text.UTF8Encoding().GetBytes(oXML.xml)))
            {
                moDocument = mserializer.Deserialize(ms) as Camt05300108.Document;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Camt053_001_08(string sFileName, XmlSerializer serializer)
        {
            // Passing in a serializer lets callers reuse one instance. XmlSerializer instances
            // built with a default namespace are not cached by .NET, so building one per file is
            // costly.
            mserializer = serializer;

            using (TextReader oRdr = new StreamReader(sFileName))
            {
                moDocument = mserializer.Deserialize(oRdr) as Camt05300108.Document;
            }

        }

        public Camt053_001_08(string sFileName, string sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Camt05300108.Document), sDefaultNamespace);

            using (TextReader oRdr = new StreamReader(sFileName))
            {
                moDocument = mserializer.Deserialize(oRdr) as Camt05300108.Document;
            }
        }

        public Camt053_001_08(MemoryStream ms, XmlSerializer serializer)
        {
            mserializer = serializer;

            // Deserialization starts at the stream's current position. The stream is not disposed
            // here, so the caller keeps ownership of it.
            moDocument = mserializer.Deserialize(ms) as Camt05300108.Document;
        }

        public Camt053_001_08(MemoryStream ms, string sDefaultNamespace)
        {
            mserializer = new XmlSerializer(typeof(Camt05300108.Document), sDefaultNamespace);

            moDocument = mserializer.Deserialize(ms) as Camt05300108.Document;

        }

        public Camt053_001_08(
                Camt05300108.Document document,
                XmlSerializer serializer
        )
        {
            // Nothing is parsed here. The serializer is used only by bWrite and ToXmlString.
            moDocument = document;
            mserializer = serializer;
        }

        public Camt053_001_08(
                Camt05300108.Document document,
                string sDefaultNamespace
        )
        {
            mserializer = new XmlSerializer(typeof(Camt05300108.Document), sDefaultNamespace);
            moDocument = document;
        }



        /// <summary>
        /// Write XML within a file
        /// </summary>
        public bool bWrite(string sFileName)
        {
            // StreamWriter creates or overwrites the file. Failures surface as exceptions rather
            // than as a false result, so the method returns true whenever it returns at all.
            using (TextWriter writer = new StreamWriter(sFileName))
            {
                mserializer.Serialize(writer, moDocument);
            }
            return true;
        }

        /// <summary>
        /// Write XML as string
        /// This is handy when returning XML from a WebService
        /// </summary>
        public string ToXmlString()
        {
            using (var ms = new MemoryStream())
            using (var xw = new System.Xml.XmlTextWriter(ms, System.Text.Encoding.UTF8))
            {
                xw.Formatting = System.Xml.Formatting.Indented;

                mserializer.Serialize(xw, moDocument);

                // ToArray copies the whole buffer regardless of the stream position, and the bytes
                // are decoded back to a string as UTF-8.
                return System.Text.Encoding.UTF8.GetString(((MemoryStream)xw.BaseStream).ToArray());
            }

        }


        /// <summary>
        /// Splits an account identification into IBAN, account number and BIC. A null id yields
        /// three empty strings.
        /// </summary>
        Account mGetAccount(Camt05300108.AccountIdentification4Choice oId)
        {
            string sIBAN = String.Empty;
            string sAccountNo = String.Empty;
            string sBIC = String.Empty;
            if (oId != null)
            {
                Type otype = oId.Item.GetType();

                // A string item is the IBAN branch of the choice and is used unchanged.
                if (otype.Name.ToLower() == "string")
                    sIBAN = oId.Item.ToString();
                else if (oId.Item is Camt05300108.GenericAccountIdentification1 acc)
                {
                    // A generic identification such as "BIC/number" is split at "/". The first
                    // part becomes the BIC, and the second is passed through glCLong and back to
                    // text as the account number. Any parts after the second are ignored.
                    string[] sValues = StringFunctions.Split(acc.Id, "/");
                    if (sValues.Length > 1)
                    {
                        sBIC = sValues[0].Trim();
                        sAccountNo = DataTypeFunctions.glCLong(sValues[1].Trim()).ToString();
                    }
                    else
                    {
                        // An identification without "/" is treated as an IBAN.
                        sIBAN = sValues[0].Trim();
                    }
                }
            }

            return new Account(sIBAN
                , sAccountNo
                , sBIC
                );
        }

        private List<DynamicObject> getParameters(ClientInfo oClientInfo)
        {
            // Settings must be loaded first, because mSetValuePayed and the branches below read
            // mbShowChargesDiscrete.
            mInitSettings(oClientInfo);

            mGetBalance();

            moParameters = new List<DynamicObject>();
            Camt05300108.ReportEntry10[] aoReportEntry = moDocument.BkToCstmrStmt.Stmt[0].Ntry;

            // A statement without entries yields an empty list, not null.
            if (aoReportEntry == null)
                return moParameters;

            foreach (Camt05300108.ReportEntry10 oReportEntry in aoReportEntry)
            {
                // Only entries whose status is BOOK, compared case-insensitively, produce rows.
                // Entries with any other status or with no status are skipped.
                if (oReportEntry.Sts == null || oReportEntry.Sts.Item == null || oReportEntry.Sts.Item.ToUpper() != "BOOK")
                    continue;

                // Entries without transaction details become a single row built from the entry
                // itself. All others produce one row per transaction detail.
                if (mbSetMainParameters(oReportEntry))
                {
                    // In discrete mode, a charge row is added before the entry's own row. Both
                    // rows share the entry's dates and references, but the charge row carries the
                    // charge amount.
                    if (mbShowChargesDiscrete)
                    {
                        Camt05300108.Charges6 oCharge = oReportEntry.Chrgs;
                        if (oCharge != null)
                        {
                            mSetMainParameters(oReportEntry, oCharge);
                        }
                    }
                    mSetMainParameters(oReportEntry, null);
                }
                else
                {
                    // For example, two details with two transactions each give four rows, plus one
                    // charge row for each transaction that has charges in discrete mode.
                    foreach (Camt05300108.EntryDetails9 oEntryDetails in oReportEntry.NtryDtls)
                    {
                        foreach (Camt05300108.EntryTransaction10 oEntryTransaction in oEntryDetails.TxDtls)
                        {

                            if (mbShowChargesDiscrete)
                            {
                                Camt05300108.Charges6 oCharge = oEntryTransaction.Chrgs;
                                // A charge row is created only when there is a charge total or
                                // charge records to take an amount from.
                                if (oCharge != null && (oCharge.Rcrd != null || oCharge.TtlChrgsAndTaxAmt != null))
                                {
                                    mSetParameters(oReportEntry, oEntryTransaction, oCharge);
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
        /// Returns true when NtryDtls is null or any detail has null TxDtls. An empty NtryDtls
        /// array returns false, and that entry then produces no rows at all.
        /// </summary>
        bool mbSetMainParameters(Camt05300108.ReportEntry10 oReportEntry)
        {
            if (oReportEntry.NtryDtls == null)
                return true;

            foreach (Camt05300108.EntryDetails9 oEntryDetails in oReportEntry.NtryDtls)
            {
                if (oEntryDetails.TxDtls == null)
                    return true;
            }
            return false;
        }

        private void mSetDates(DynamicObject oParameters, Camt05300108.ReportEntry10 oReportEntry)
        {
            // BookgDt and ValDt are date-or-datetime choices. Their Item is stored as it is,
            // without conversion.
            oParameters.set_Prop("BookingDate", oReportEntry.BookgDt.Item);
            oParameters.set_Prop("ValutaDate", oReportEntry.ValDt.Item);
        }

        private void mSetValuePayed(DynamicObject oParameters,
                    Camt05300108.ReportEntry10 oReportEntry,
                    Camt05300108.EntryTransaction10 oEntryTransaction,
                    Camt05300108.Charges6 oCharge
            )
        {
            // An empty sCcy means "no amount found yet" and drives the fallback chain: the charge
            // amount, then the transaction amount, then the entry amount.
            string sCcy = string.Empty;
            decimal dValue = 0;
            Camt05300108.ActiveOrHistoricCurrencyAndAmount oAmount = null;

            if (oCharge != null)
            {
                oAmount = oCharge.TtlChrgsAndTaxAmt;
                // A non-zero charge total is used as it is. Otherwise the non-zero records are
                // summed and the currency is taken from the last one, for example 1.50 plus 2.00
                // giving 3.50.
                if (oAmount != null && oAmount.Value != 0)
                {
                    sCcy = oAmount.Ccy;
                    dValue = oAmount.Value;
                }
                else if (oCharge.Rcrd != null)
                {
                    foreach (Camt05300108.ChargesRecord3 oRecord in oCharge.Rcrd)
                    {
                        oAmount = oRecord.Amt;
                        if (oAmount != null && oAmount.Value != 0)
                        {
                            sCcy = oAmount.Ccy;
                            dValue += oAmount.Value;
                        }
                    }
                }
            }

            // Normal goes first
            if (string.IsNullOrEmpty(sCcy) && oEntryTransaction != null)
            {
                Camt05300108.AmountAndCurrencyExchange3 oAmountDetails = oEntryTransaction.AmtDtls;
                oAmount = null;
                if (oAmountDetails != null)
                {
                    // The instructed amount takes precedence. The transaction amount is used only
                    // when no instructed amount is present.
                    Camt05300108.AmountAndCurrencyExchangeDetails3 oAmountDetail = oAmountDetails.InstdAmt;
                    if (oAmountDetail == null)
                        oAmountDetail = oAmountDetails.TxAmt;

                    if (oAmountDetail != null)
                        oAmount = oAmountDetail.Amt;
                }

                if (oAmount != null)
                {
                    sCcy = oAmount.Ccy;
                    dValue = oAmount.Value;

                    // In non-discrete mode, charges in the same currency are added to the amount,
                    // for example 100.00 plus a charge total of 2.50 giving 102.50. The charge
                    // records are summed only when there is no total in that currency.
                    if (!mbShowChargesDiscrete)
                    {
                        Camt05300108.Charges6 oRcrd = oEntryTransaction.Chrgs;
                        if (oRcrd != null)
                        {
                            oAmount = oRcrd.TtlChrgsAndTaxAmt;
                            if (oAmount != null && oAmount.Ccy == sCcy)
                            {
                                dValue += oAmount.Value;
                            }
                            else if (oRcrd.Rcrd != null)
                            {
                                foreach (Camt05300108.ChargesRecord3 oChrgsRcrd in oRcrd.Rcrd)
                                {
                                    oAmount = oChrgsRcrd.Amt;
                                    if (oAmount != null && oAmount.Ccy == sCcy)
                                    {
                                        dValue += oAmount.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // This entry-level amount is what main rows use, and what transaction rows use when
            // they have no amount details.
            if (string.IsNullOrEmpty(sCcy))
            {
                oAmount = oReportEntry.Amt;
                if (oAmount != null)
                {
                    sCcy = oAmount.Ccy;
                    dValue = oAmount.Value;
                    if (!mbShowChargesDiscrete)
                    {
                        Camt05300108.Charges6 oRcrd = oReportEntry.Chrgs;
                        if (oRcrd != null)
                        {
                            oAmount = oRcrd.TtlChrgsAndTaxAmt;
                            if (oAmount != null && oAmount.Ccy == sCcy)
                            {
                                dValue += oAmount.Value;
                            }
                            else if (oRcrd.Rcrd != null)
                            {
                                foreach (Camt05300108.ChargesRecord3 oChrgsRcrd in oRcrd.Rcrd)
                                {
                                    oAmount = oChrgsRcrd.Amt;
                                    if (oAmount != null && oAmount.Ccy == sCcy)
                                    {
                                        dValue += oAmount.Value;
                                    }
                                }
                            }
                        }
                    }
                    else if (oReportEntry.Chrgs == null
                        && oEntryTransaction != null && oEntryTransaction.Chrgs != null)
                    {
                        oAmount = oEntryTransaction.Chrgs.TtlChrgsAndTaxAmt;
                        if (oAmount != null && oAmount.Ccy == sCcy)
                        {
                            dValue -= oAmount.Value;
                        }
                        else if (oEntryTransaction.Chrgs.Rcrd != null)
                        {
                            foreach (Camt05300108.ChargesRecord3 oChrgsRcrd in oEntryTransaction.Chrgs.Rcrd)
                            {
                                oAmount = oChrgsRcrd.Amt;
                                if (oAmount != null && oAmount.Ccy == sCcy)
                                {
                                    dValue -= oAmount.Value;
                                }
                            }
                        }
                    }
                }
            }

            // Debits are stored as negative values, for example 102.50 DBIT becomes -102.50. Any
            // other indicator keeps the sign.
            if (oReportEntry.CdtDbtInd == Camt05300108.CreditDebitCode.DBIT)
                dValue = dValue * -1;

            oParameters.set_Prop("ValuePayed", dValue);
            oParameters.set_Prop("CurrUnit", sCcy);
        }

        private void mSetParameters(
                Camt05300108.ReportEntry10 oReportEntry,
                Camt05300108.EntryTransaction10 oEntryTransaction,
                Camt05300108.Charges6 oCharge
        )
        {
            // Builds one row per transaction detail. oCharge affects only mSetValuePayed, so a
            // charge row differs from the normal row for the same transaction only in ValuePayed
            // and CurrUnit.
            DynamicObject oParameters = new DynamicObject();

            mSetDates(oParameters, oReportEntry);

            mSetValuePayed(oParameters, oReportEntry, oEntryTransaction, oCharge);


            mSetRefText(oParameters, oReportEntry, oEntryTransaction);

            mSetAccount(oParameters, oEntryTransaction, oReportEntry.CdtDbtInd);

            moParameters.Add(oParameters);
        }

        private void mSetMainParameters(
                Camt05300108.ReportEntry10 oReportEntry,
                Camt05300108.Charges6 oCharge
        )
        {
            // Builds an entry-level row. It has no counterparty fields, and RefText holds only
            // AddtlNtryInf.
            DynamicObject oParameters = new DynamicObject();

            mSetDates(oParameters, oReportEntry);

            mSetValuePayed(oParameters, oReportEntry, null, oCharge);

            oParameters.set_Prop("RefText", oReportEntry.AddtlNtryInf);
            oParameters.set_Prop("PaymentRefInfo", oReportEntry.AcctSvcrRef);

            moParameters.Add(oParameters);
        }

        private void mSetRefText(DynamicObject oParameters,
                    Camt05300108.ReportEntry10 oReportEntry,
                    Camt05300108.EntryTransaction10 oEntryTransaction
        )
        {
            // Builds RefText from the remittance information followed by AddtlNtryInf. For
            // example, Ustrd lines "INV 1" and "2" with AddtlNtryInf "SEPA" give "INV 12 SEPA",
            // because unstructured lines are joined without a separator.
            string sDescription = string.Empty;

            Camt05300108.RemittanceInformation16 oRemittance = null;

            if (oEntryTransaction != null)
            {
                oRemittance = oEntryTransaction.RmtInf;

                Camt05300108.TransactionReferences6 oRef = oEntryTransaction.Refs;
                if (oRef != null)
                    oParameters.set_Prop("PaymentRefInfo", oRef.AcctSvcrRef);
            }

            if (oRemittance != null)
            {
                if (oRemittance.Ustrd != null)
                {
                    foreach (string sUstrd in oRemittance.Ustrd)
                        sDescription += sUstrd;

                    sDescription += " ";
                }
                else if (oRemittance.Strd != null)
                {
                    foreach (Camt05300108.StructuredRemittanceInformation16 oStrd in oRemittance.Strd)
                    {
                        if (oStrd != null)
                        {
                            if (oStrd.AddtlRmtInf != null)
                            {
                                foreach (string sAddtlRmtInf in oStrd.AddtlRmtInf)
                                    sDescription += sAddtlRmtInf;

                                sDescription += " ";
                            }

                            if (oStrd.CdtrRefInf != null && oStrd.CdtrRefInf.Ref != null)
                                sDescription += oStrd.CdtrRefInf.Ref + " ";
                        }
                    }
                }
            }

            // PaymentRefInfo comes from the transaction's references. When those are missing or
            // give an empty value, the entry's AcctSvcrRef is used instead.
            if (string.IsNullOrEmpty(oParameters.get_sProp("PaymentRefInfo", "")))
                oParameters.set_Prop("PaymentRefInfo", oReportEntry.AcctSvcrRef);

            sDescription += oReportEntry.AddtlNtryInf;

            oParameters.set_Prop("RefText", sDescription);
        }

        private void mSetAccount(
                DynamicObject oParameters,
                Camt05300108.EntryTransaction10 oEntryTransaction,
                Camt05300108.CreditDebitCode lCdtDbtInd
        )
        {
            Camt05300108.TransactionParties6 oRelatedParties = null;

            if (oEntryTransaction != null)
                oRelatedParties = oEntryTransaction.RltdPties;

            // Without related parties nothing is set, not even CreditDebitFlag.
            if (oRelatedParties == null)
                return;

            Camt05300108.CashAccount38 oDbtrCdtrAccount;
            Camt05300108.Party40Choice oDbtrCdtr;
            Camt05300108.Party40Choice oDbtrCdtrFinal;
            switch (lCdtDbtInd)
            {
                case Camt05300108.CreditDebitCode.DBIT:
                    // For debit other party is in Creditor.
                    oDbtrCdtrAccount = oRelatedParties.CdtrAcct;
                    oDbtrCdtr = oRelatedParties.Cdtr;
                    oDbtrCdtrFinal = oRelatedParties.UltmtCdtr;
                    break;

                // For credits and any other indicator, the counterparty is the debtor side.
                default:
                    oDbtrCdtrAccount = oRelatedParties.DbtrAcct;
                    oDbtrCdtr = oRelatedParties.Dbtr;
                    oDbtrCdtrFinal = oRelatedParties.UltmtDbtr;
                    break;
            }

            // The flag is stored as the integer value of the CreditDebitCode enum.
            oParameters.set_Prop("CreditDebitFlag", DataTypeFunctions.glCInt(lCdtDbtInd));
            if (oDbtrCdtrAccount != null)
            {
                Account oAccount = mGetAccount(oDbtrCdtrAccount.Id);

                oParameters.set_Prop("FromBankIBAN", oAccount.sIBAN);
                oParameters.set_Prop("FromBankAccountNumber", oAccount.sAccountNumber);
                oParameters.set_Prop("FromBankNumber", oAccount.sBankNumber);
            }

            // FromName1 is the direct counterparty and FromName2 the ultimate one. Each is null
            // when the party is missing or unnamed.
            oParameters.set_Prop("FromName1", mGetPartyName(oDbtrCdtr));
            oParameters.set_Prop("FromName2", mGetPartyName(oDbtrCdtrFinal));
        }

        private string mGetPartyName(Camt05300108.Party40Choice oParty)
        {
            // Returns Nm for a party identification or FinInstnId.Nm for a financial institution,
            // and null for anything else.
            if (oParty != null && oParty.Item != null)
            {
                if (oParty.Item is Camt05300108.PartyIdentification135 oPartyId)
                {
                    return oPartyId.Nm;
                }
                else if (oParty.Item is Camt05300108.BranchAndFinancialInstitutionIdentification6 oBranchAndFinancialInstitutionIdentification6)
                {
                    if (oBranchAndFinancialInstitutionIdentification6.FinInstnId != null)
                    {
                        return oBranchAndFinancialInstitutionIdentification6.FinInstnId.Nm;
                    }
                }
            }
            return null;
        }

        List<DynamicObject> IDocument.ParameterList(ClientInfo oClientInfo)
        {
            // The rows are built only on the first call. Later calls return the same list even
            // when passed a different ClientInfo, and the setting is not read again.
            if (moParameters == null)
            {
                moParameters = getParameters(oClientInfo);
            }

            return moParameters;
        }
    } // class Camt053_001_08
} // namespace dorrador.TalsaLor.Accounting.AccountingImport
