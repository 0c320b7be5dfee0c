/*
 * Builds a SEPA direct-debit initiation (pain.008) XML string from creditor data given through
 * setAdviceSender, setPostalAddress and the other setters, and from debits added one by one with
 * addAdvice. Any failed check calls mError, which clears m_isValid and records a message; after
 * that, setAdviceSender, setSEPAHeader, setSendDate and addAdvice do nothing, and getErrorText
 * returns the collected messages. getSEPAContent reads everything gathered so far, draws message,
 * payment and transaction numbers from record counters, and writes one PmtInf block per sequence
 * type. It returns an empty string when anything failed. All amounts are held as integer cents.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{
    /// <summary>
    /// Collects the creditor account and the direct debits, then renders a pain.008 XML document.
    /// Like SEPAPayments: once a step marks the object invalid, later calls do nothing.
    /// </summary>
    public class SEPAAdvices : SEPABase
    {
        /// <summary>
        /// Client context for the record counters and events in getSEPAContent; no setter except
        /// setPostalAddress takes a client argument.
        /// </summary>
        private ClientInfo m_oClientInfo;
        /// <summary>
        /// Sum of the accepted debit amounts in cents, e.g. 12.34 and 5.00 give 1734; written as
        /// the group header CtrlSum.
        /// </summary>
        private int m_SumAmounts;
        private string m_MessageID = "";
        /// <summary>
        /// Only m_Name starts empty and keeps its value when a later setAdviceSender passes no
        /// name; m_CompanyIdentifier stays null until both the identifier and the CMM number are
        /// given.
        /// </summary>
        private string m_Name = "", m_IBAN = "", m_BICNr = "", m_CI = "", m_CompanyIdentifier, m_CMMNumber;
        private PostalAddress m_oAddress;
        /// <summary>
        /// DateTime.MinValue means no collection date was accepted, so rendering uses the current
        /// date.
        /// </summary>
        private DateTime m_SendDate = DateTime.MinValue;
        /// <summary>
        /// Holds only accepted debits, each a DynamicObject with Name, IBAN, BIC, Amount in cents,
        /// Mandate, SeqTp, purposes and an optional Country.
        /// </summary>
        private Collection m_Exchanges = new Collection();
        /// <summary>
        /// Counts every addAdvice call made while the object is valid, rejected ones included, so
        /// that error texts can number the calls; getExchangeCount counts only the entries in
        /// m_Exchanges.
        /// </summary>
        private int m_ExchangeCount;
        private string m_SEPAHeader;
        /// <summary>
        /// 1 renders LclInstrm B2B, 2 renders COR1, and any other value renders CORE; it stays 0
        /// unless setAdviceType is called.
        /// </summary>
        private int m_AdviceType;
        private bool m_isValid = true;
        private FastString m_ErrorText = new FastString();
        internal int SEPAVersion { get; }
        /// <summary>Batch (tdDebitAdviceBatches.BatchID) the file is made for; handed to the content events.</summary>
        public int BatchID { get; set; }

        /// <summary>lSEPAVersion 0 reads the general property "SEPA.Version" of the division.</summary>
        public SEPAAdvices(ClientInfo oClientInfo, int lSEPAVersion)
        {
            m_oClientInfo = oClientInfo;
            // A passed version other than 0 wins; with 0 the division property is read, and it
            // also defaults to 0.
            SEPAVersion = lSEPAVersion == 0 ? GeneralProperties.glGetGeneralProperty(oClientInfo, "SEPA.Version", 0, oClientInfo.oClientProperties.lDivisionNr, 0) : lSEPAVersion;
            bBatchBookingIndicator = GeneralProperties.gbGetGeneralProperty(oClientInfo, "SEPA.BatchBookingIndicator", true, oClientInfo.oClientProperties.lDivisionNr);
            // Version 4 or higher selects pain.008.001.02 and exactly 3 selects pain.008.003.02;
            // every other value, including 0 from an unset property, selects pain.008.002.01.
            string sPain = SEPAVersion >= 4 ? "pain.008.001.02" : SEPAVersion == 3 ? "pain.008.003.02" : "pain.008.002.01";
            // Both the namespace and schemaLocation contain the chosen pain name; setSEPAHeader
            // can replace this whole opening element.
            m_SEPAHeader = "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:" + sPain + "\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:iso:std:iso:20022:tech:xsd:" + sPain + " " + sPain + ".xsd\">";
        }

        public bool isValid() => m_isValid;
        public string getErrorText() => m_ErrorText.sString;
        public int getExchangeCount() => m_Exchanges.Count();
        public string getSumAmounts() => getNumber(m_SumAmounts);
        public string getMessageID() => m_MessageID;

        private void mError(string sText)
        {
            m_isValid = false;
            // Messages pile up one per line, so failures from the setters and from rendering all
            // show in getErrorText.
            m_ErrorText.bAppend(sText + StringFunctions.vbCrLf());
        }

        /// <summary>Creditor: name, IBAN, BIC and creditor identifier (CI) are checked.</summary>
        public void setAdviceSender(string Name, string IBAN, string BICNr, string CI, string CompanyIdentifier, string CMMNumber)
        {
            if (!isValid()) return;
            if (Name.bIsNotNullOrEmpty()) m_Name = makeStringValid(Name);
            // BIC, IBAN and CI are always overwritten with the tested values, even when the
            // earlier name is kept.
            m_BICNr = getBIC(BICNr);
            m_IBAN = testIBAN(IBAN);
            m_CI = testCI(CI);
            // The two values are stored only as a pair; if either is empty, any earlier pair
            // stays.
            if (!(string.IsNullOrEmpty(CompanyIdentifier) || string.IsNullOrEmpty(CMMNumber)))
            {
                m_CompanyIdentifier = CompanyIdentifier;
                m_CMMNumber = CMMNumber;
            }
            // The IBAN must be non-empty and at most 34 characters after testIBAN. The CI is
            // checked only once name and IBAN pass, so this adds at most one message.
            if (m_Name.Length == 0 || m_IBAN.Length == 0 || m_IBAN.Length > 34)
                mError("Die Versenderdaten entsprechen nicht den Anforderungen!");
            else if (m_CI.Length == 0)
                mError("Die Gläubiger-ID (CI) ist ungültig!");
        }

        /// <summary>Creditor address from the bank account's division address.</summary>
        public void setPostalAddress(ClientInfo oClientInfo, int lBankAccountID)
        {
            // The country is the ISO2 code of the address country, with TaxEUCountry as fallback;
            // the LEFT JOIN keeps addresses that have no country row.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "COALESCE(co.CountryISO2, co.TaxEUCountry) AS Country,a.Street,a.Street2,a.PostalCode,a.City",
                "tdBankAccounts b INNER JOIN tdAddresses a ON b.AddressID=a.AddressID LEFT JOIN tdCountries co ON co.CountryID=a.Country",
                "b.BankAccountID=" + lBankAccountID, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // If no bank account matches, any earlier address is kept; if there was none, no
            // creditor PstlAdr is rendered.
            if (rs.EOF) return;
            m_oAddress = new PostalAddress(rs["Country"].sValue);
            // Always exactly two lines: street and street 2, then postal code and city, each pair
            // joined by one space. getSEPAContent reads indexes 0 and 1.
            m_oAddress.AddressLine = new[] { rs["Street"].sValue + " " + rs["Street2"].sValue, rs["PostalCode"].sValue + " " + rs["City"].sValue };
        }

        public void setSEPAHeader(string Header)
        {
            // An empty header is ignored, which keeps the one built in the constructor.
            if (isValid() && Header.bIsNotNullOrEmpty()) m_SEPAHeader = Header;
        }

        /// <summary>Collection date; dates before now are ignored (rendering then uses today).</summary>
        public void setSendDate(DateTime dtDate)
        {
            // The date is compared with the current time, so today at midnight already counts as
            // earlier and is not taken.
            if (isValid() && dtDate >= DateTime.Now) m_SendDate = dtDate;
        }

        /// <summary>PublicEnums.wfEnumSEPAAdviceTypes: CORE, B2B, COR1.</summary>
        public void setAdviceType(int lType)
        {
            // Unlike the other setters, this one applies even after the object has become invalid.
            m_AdviceType = lType;
        }

        public void addAdvice(string Name, string IBAN, string BICNr, string[] Purposes, decimal Amount, string sMandate, DateTime dtMandate, int lSequenceType, string sOPNumber, PostalAddress oAddress)
        {
            if (!isValid()) return;
            IBAN = testIBAN(IBAN);
            // Converted to whole cents, e.g. 12.34 becomes 1234; zero or negative results are
            // rejected below.
            int lAmount = DataTypeFunctions.glCInt(Amount * 100m);
            // Incremented before validation, so the message names this call's position, e.g. #3
            // for the third addAdvice.
            m_ExchangeCount++;
            // Rejects an empty or overlong IBAN, a non-positive cent amount, an empty mandate
            // reference or an unset mandate date.
            if (IBAN.Length == 0 || IBAN.Length > 34 || lAmount <= 0 || StringFunctions.Len(sMandate) < 1 || dtMandate == DateTime.MinValue)
            {
                // Only one detail line is added: the amount comes first, then an empty IBAN, and
                // every other case gets the mandate message.
                mError("Die Transaktionsdaten #" + m_ExchangeCount + " entsprechen nicht den Anforderungen!" + StringFunctions.vbCrLf()
                    + (lAmount <= 0 ? "Der Betrag sollte größer als 0 sein." : IBAN.Length == 0 ? "Ungültige IBAN Nummer!" : "Ungültiges SEPA-Mandat!"));
                return;
            }
            DynamicObject obj = new DynamicObject();
            obj.set_Prop("Name", makeStringValid(Name));
            obj.set_Prop("IBAN", IBAN);
            obj.set_Prop("BIC", getBIC(BICNr));
            obj.set_Prop("Amount", lAmount);
            obj.set_Prop("Mandate", makeStringValid(sMandate));
            obj.set_Prop("MandateDate", dtMandate);
            // Sequence type codes map as 1 to FRST, 3 to OOFF and 4 to FNAL; any other value, e.g.
            // 2 or 0, gives RCUR.
            obj.set_Prop("SeqTp", lSequenceType == 1 ? "FRST" : lSequenceType == 3 ? "OOFF" : lSequenceType == 4 ? "FNAL" : "RCUR");
            obj.set_Prop("OPNumber", makeStringValid(sOPNumber));
            // Only the debtor's country is kept from the address; it is rendered as the Dbtr
            // PstlAdr Ctry.
            if (oAddress != null) obj.set_Prop("Country", oAddress.Country);
            // Empty purposes are dropped and the rest are renumbered from 1, e.g. {"A", "", "B"}
            // stores Purpose1 A, Purpose2 B and PurposeCount 2; a null array gives a count of 0.
            int n = 0;
            for (int i = 0; Purposes != null && i < Purposes.Length; i++)
                if (Purposes[i].bIsNotNullOrEmpty()) obj.set_Prop("Purpose" + (++n), makeStringValid(Purposes[i]));
            obj.set_Prop("PurposeCount", n);
            m_Exchanges.Add(obj);
            // Only accepted debits are added here, so the header CtrlSum matches the stored
            // transactions.
            m_SumAmounts += lAmount;
        }

        /// <summary>
        /// The closing tag uses only the text before the first space, so "InstdAmt Ccy=\"EUR\"" is
        /// closed with &lt;/InstdAmt&gt;.
        /// </summary>
        private string mTag(int lLevel, string sTag, string sValue) => setLevel(lLevel) + "<" + sTag + ">" + sValue + "</" + sTag.Split(' ')[0] + ">" + StringFunctions.vbCrLf();
        /// <summary>
        /// Also writes closing tags when given a leading slash, e.g. mOpen(2, "/GrpHdr") yields
        /// &lt;/GrpHdr&gt; at level 2.
        /// </summary>
        private string mOpen(int lLevel, string sTag) => setLevel(lLevel) + "<" + sTag + ">" + StringFunctions.vbCrLf();

        /// <summary>Renders the document; Before/After events "SEPAAdvices"/"GetSepaContent" may supply or change it.</summary>
        public override string getSEPAContent()
        {
            DynamicObject obj = new DynamicObject();
            obj.set_Prop("Sepa", this);
            SysEvents.gbRaiseBeforeEventObject(m_oClientInfo, nameof(SEPAAdvices), "GetSepaContent", "", obj);
            // A Before handler that sets Return gets its own SepaContent returned at once, which
            // skips the checks, the ID allocation and the After event.
            if (obj.get_bProp("Return", false)) return obj.get_sProp("SepaContent", "");
            FastString o = new FastString();
            // No accepted debits makes the object invalid at this point, even if it was valid
            // until now.
            if (isValid() && getExchangeCount() == 0) mError("Es wurden keine Transaktionsdaten übergeben!");
            // Each rendering draws a new number from the SEPA_MsgID counter, so calling this twice
            // gives two different MsgIds.
            int lMsgID = isValid() ? RecordID.glGetNextRecordID(m_oClientInfo, "SEPA_MsgID") : 0;
            if (isValid() && lMsgID <= 0) mError("Es konnte keine MessageIdentification gebildet werden!");
            if (isValid())
            {
                m_MessageID = "MSG" + lMsgID;
                string sNl = StringFunctions.vbCrLf();
                o.bAppend("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + sNl + m_SEPAHeader + sNl + mOpen(1, "CstmrDrctDbtInitn"));
                // CreDtTm is the current time in UTC; NbOfTxs and CtrlSum here cover the accepted
                // debits across all blocks.
                o.bAppend(mOpen(2, "GrpHdr") + mTag(3, "MsgId", m_MessageID) + mTag(3, "CreDtTm", DateTime.Now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))
                    + mTag(3, "NbOfTxs", getExchangeCount().ToString()) + mTag(3, "CtrlSum", getSumAmounts()));
                o.bAppend(mOpen(3, "InitgPty") + mTag(4, "Nm", setData(m_Name, 70)));
                // The organisation Id with scheme CUST appears only when setAdviceSender received
                // both the company identifier and the CMM number.
                if (!string.IsNullOrEmpty(m_CompanyIdentifier))
                    o.bAppend(mTag(4, "Id", "<OrgId><Othr><Id>" + setData(m_CompanyIdentifier, 35) + "</Id><SchmeNm><Cd>CUST</Cd></SchmeNm></Othr></OrgId>"));
                o.bAppend(mOpen(3, "/InitgPty") + mOpen(2, "/GrpHdr"));
                // one payment block per sequence type (FRST, RCUR, …), as the scheme demands
                foreach (string sSeqTp in new[] { "FRST", "RCUR", "OOFF", "FNAL" })
                {
                    // The debits are scanned once per sequence type to get the block's count and
                    // cent sum, e.g. FRST debits of 1000 and 2550 give NbOfTxs 2 and a sum of
                    // 3550.
                    int lCount = 0, lSum = 0;
                    foreach (DynamicObject oDyn in m_Exchanges)
                        if (oDyn.get_sProp("SeqTp", "") == sSeqTp) { lCount++; lSum += oDyn.get_lProp("Amount", 0); }
                    // A type with no debits produces no block; once an ID allocation has failed,
                    // the remaining types are skipped too.
                    if (lCount == 0 || !isValid()) continue;
                    int lPmtID = RecordID.glGetNextRecordID(m_oClientInfo, "SEPA_PmtID");
                    // Leaves the type loop; the partial text is cleared further down because the
                    // object is now invalid.
                    if (lPmtID <= 0) { mError("Es konnte keine PaymentInformationIdentification gebildet werden!"); break; }
                    o.bAppend(mOpen(2, "PmtInf") + mTag(3, "PmtInfId", "PMT" + lPmtID) + mTag(3, "PmtMtd", "DD"));
                    // BtchBookg is written only from version 3 on, as lower-case true or false.
                    if (SEPAVersion >= 3) o.bAppend(mTag(3, "BtchBookg", bBatchBookingIndicator.ToString().ToLower()));
                    o.bAppend(mTag(3, "NbOfTxs", lCount.ToString()) + mTag(3, "CtrlSum", getNumber(lSum)));
                    o.bAppend(mTag(3, "PmtTpInf", "<SvcLvl><Cd>SEPA</Cd></SvcLvl><LclInstrm><Cd>" + (m_AdviceType == 1 ? "B2B" : m_AdviceType == 2 ? "COR1" : "CORE") + "</Cd></LclInstrm><SeqTp>" + sSeqTp + "</SeqTp>"));
                    // Uses the accepted send date, or today's date when none was set.
                    o.bAppend(mTag(3, "ReqdColltnDt", (m_SendDate > DateTime.MinValue ? m_SendDate : DateTime.Now).ToString("yyyy-MM-dd")));
                    // The creditor PstlAdr appears only after setPostalAddress found a row; the
                    // AdrLine elements rely on its two-element line array.
                    string sAdr = m_oAddress == null ? "" : "<PstlAdr><Ctry>" + setData(m_oAddress.Country, 2) + "</Ctry>" + (m_oAddress.AddressLine == null ? "" : "<AdrLine>" + setData(makeStringValid(m_oAddress.AddressLine[0]), 70) + "</AdrLine><AdrLine>" + setData(makeStringValid(m_oAddress.AddressLine[1]), 70) + "</AdrLine>") + "</PstlAdr>";
                    o.bAppend(mTag(3, "Cdtr", "<Nm>" + setData(m_Name, 70) + "</Nm>" + sAdr) + mTag(3, "CdtrAcct", "<Id><IBAN>" + m_IBAN + "</IBAN></Id>"));
                    // From version 3, an empty creditor BIC becomes NOTPROVIDED; older versions
                    // write a BIC element with whatever getBIC returned.
                    o.bAppend(mTag(3, "CdtrAgt", "<FinInstnId>" + (m_BICNr.Length == 0 && SEPAVersion >= 3 ? "<Othr><Id>NOTPROVIDED</Id></Othr>" : "<BIC>" + setData(m_BICNr, 11) + "</BIC>") + "</FinInstnId>"));
                    o.bAppend(mTag(3, "ChrgBr", "SLEV") + mTag(3, "CdtrSchmeId", "<Id><PrvtId><Othr><Id>" + m_CI + "</Id><SchmeNm><Prtry>SEPA</Prtry></SchmeNm></Othr></PrvtId></Id>"));
                    foreach (DynamicObject oDyn in m_Exchanges)
                    {
                        if (oDyn.get_sProp("SeqTp", "") != sSeqTp) continue;
                        // Every transaction draws its own number from the SEPA_TxID counter.
                        int lTxID = RecordID.glGetNextRecordID(m_oClientInfo, "SEPA_TxID");
                        // Stops this block's transactions; the type loop then skips later blocks
                        // and the whole text is discarded.
                        if (lTxID <= 0) { mError("Es konnte keine EndToEndIdentification gebildet werden!"); break; }
                        string sBIC = setData(oDyn.get_sProp("BIC", ""), 11);
                        string sCountry = oDyn.get_sProp("Country", "");
                        // EndToEndId is TX, the counter value and the open item number, cut to 35
                        // characters, e.g. TX57 RE-1001.
                        o.bAppend(mOpen(3, "DrctDbtTxInf") + mTag(4, "PmtId", "<EndToEndId>" + StringFunctions.Left(makeStringValid("TX" + lTxID + " " + oDyn.get_sProp("OPNumber", "")), 35) + "</EndToEndId>"));
                        o.bAppend(mTag(4, "InstdAmt Ccy=\"EUR\"", getNumber(oDyn.get_lProp("Amount", 0))));
                        o.bAppend(mTag(4, "DrctDbtTx", "<MndtRltdInf><MndtId>" + setData(oDyn.get_sProp("Mandate", ""), 35) + "</MndtId><DtOfSgntr>" + oDyn.get_dtProp("MandateDate", DateTime.MinValue).ToString("yyyy-MM-dd") + "</DtOfSgntr></MndtRltdInf>"));
                        // the debtor agent is required in pain.008: without BIC (version 3 on) it is NOTPROVIDED
                        o.bAppend(mTag(4, "DbtrAgt", "<FinInstnId>" + (sBIC.Length == 0 && SEPAVersion >= 3 ? "<Othr><Id>NOTPROVIDED</Id></Othr>" : "<BIC>" + sBIC + "</BIC>") + "</FinInstnId>"));
                        // The debtor PstlAdr is written only when addAdvice was given an address.
                        o.bAppend(mTag(4, "Dbtr", "<Nm>" + setData(oDyn.get_sProp("Name", ""), 70) + "</Nm>" + (sCountry.Length > 0 ? "<PstlAdr><Ctry>" + setData(sCountry, 2) + "</Ctry></PstlAdr>" : "")));
                        // The unstructured remittance text comes from getRemittanceInfos, called
                        // with the stored debit and a limit of 140.
                        o.bAppend(mTag(4, "DbtrAcct", "<Id><IBAN>" + oDyn.get_sProp("IBAN", "") + "</IBAN></Id>") + mTag(4, "RmtInf", "<Ustrd>" + getRemittanceInfos(oDyn, 140) + "</Ustrd>"));
                        o.bAppend(mOpen(3, "/DrctDbtTxInf"));
                    }
                    o.bAppend(mOpen(2, "/PmtInf"));
                }
                o.bAppend(mOpen(1, "/CstmrDrctDbtInitn") + "</Document>");
            }
            // Any failure while rendering empties the output, so the After handlers see an empty
            // SepaContent and not a partial document.
            if (!isValid()) o.bClear();
            obj.set_Prop("SepaContent", o.sString);
            // Runs on both success and failure; a handler may replace SepaContent, and that value
            // is what is returned.
            SysEvents.gbRaiseAfterEventObject(m_oClientInfo, nameof(SEPAAdvices), "GetSepaContent", "", obj);
            return obj.get_sProp("SepaContent", "");
        }
    }
}
