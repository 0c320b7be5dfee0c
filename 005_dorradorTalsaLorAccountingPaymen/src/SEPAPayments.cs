/*
 * Builds a SEPA credit-transfer file as ISO 20022 pain.001 XML from one sender account and a list
 * of payments. Callers set the sender with setPaymentSender, may set a header and an execution
 * date, add each payment with addPayment, and then call getSEPAContent. getSEPAContent writes the
 * document shell and calls getGroupHeader, then getPaymentInfos, which calls getTransactionData
 * once per stored payment. All steps share one validity flag and an accumulated error text. Once
 * any step clears the flag, the setters and addPayment do nothing, and getSEPAContent returns an
 * empty string. Amounts are held as integer cents, and m_SEPAVersion and m_Version choose the
 * header, root element and tag names.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Accounting.PaymentSEPA
{

    public class SEPAPayments : SEPABase
    {
        /// <summary>
        /// Client context passed to the property lookups, the record-ID generator and the
        /// before/after events.
        /// </summary>
        private ClientInfo m_oClientInfo;
        /// <summary>
        /// Defaults to 3. Only the value 9 changes output: it selects the pain.001.001.09 header
        /// and the BICFI and CtryOfRes tags.
        /// </summary>
        private int m_Version;
        /// <summary>
        /// Sum in cents of every payment accepted by addPayment. It is written as the group
        /// CtrlSum.
        /// </summary>
        private int m_SumAmounts;
        /// <summary>
        /// Sum in cents of the transactions getTransactionData actually wrote. getPaymentInfos
        /// compares it with m_SumAmounts.
        /// </summary>
        private int m_SumTrans;
        /// <summary>
        /// Set by getGroupHeader to "MSG" plus the generated number, so it stays empty until
        /// content has been built.
        /// </summary>
        private string m_MessageID;
        private string m_Name;
        private string m_IBAN;
        private string m_CurrUnit;
        private string m_Country;
        private string m_BICNr;
        /// <summary>
        /// m_CompanyIdentifier and m_CMMNumber are only assigned together, when both are non-empty.
        /// </summary>
        private string m_CompanyIdentifier;
        private string m_CMMNumber;
        /// <summary>
        /// DateTime.MinValue means no date was set, and the output then uses today's date.
        /// </summary>
        private DateTime m_SendDate;
        /// <summary>
        /// Holds one DynamicObject per accepted payment, in the order they were added.
        /// </summary>
        private Collection m_Exchanges;
        /// <summary>
        /// Counts every addPayment call made while valid, rejected ones included. It numbers the
        /// transaction in error messages and can differ from getExchangeCount.
        /// </summary>
        private int m_ExchangeCount;
        private string m_SEPAHeader;
        private int m_SEPAVersion;
        /// <summary>
        /// Output buffer reused by each getSEPAContent call. It is cleared at the start of the call
        /// and again when the result is invalid.
        /// </summary>
        private FastString m_SEPAContent;
        private bool m_isValid;
        private FastString m_ErrorText;
        internal int SEPAVersion { get { return m_SEPAVersion; } }
        internal int Version { get { return m_Version; } }
        /// <summary>
        /// Sets the defaults shared by all public constructors. The object starts valid with no
        /// payments.
        /// </summary>
        private SEPAPayments()
        {
            m_oClientInfo = null;
            m_Version = 3;
            m_SumAmounts = 0;
            m_SumTrans = 0;
            m_MessageID = "";
            m_Name = "";
            m_IBAN = "";
            m_BICNr = "";
            m_SendDate = DateTime.MinValue;
            m_Exchanges = new Collection();
            m_ExchangeCount = 0;
            m_SEPAContent = new FastString();
            m_isValid = true;
            m_ErrorText = new FastString();
        }

        /// <summary>
        /// A lSEPAVersion of 0 means the version is read from the "SEPA.Version" general property
        /// for the client's division, with 0 as fallback.
        /// </summary>
        public SEPAPayments(ClientInfo oClientInfo, int lSEPAVersion) :
            this()
        {
            m_oClientInfo = oClientInfo;
            if (lSEPAVersion == 0)
            {
                m_SEPAVersion = GeneralProperties.glGetGeneralProperty(m_oClientInfo, "SEPA.Version", (int)0, m_oClientInfo.oClientProperties.lDivisionNr, (int)0);
            }
            else
            {
                m_SEPAVersion = lSEPAVersion;
            }
            // Batch booking defaults to true unless the division's "SEPA.BatchBookingIndicator"
            // property says otherwise. It is only written for SEPA versions 3 and above.
            bBatchBookingIndicator = GeneralProperties.gbGetGeneralProperty(oClientInfo, "SEPA.BatchBookingIndicator", true, oClientInfo.oClientProperties.lDivisionNr);
        }

        /// <summary>
        /// Chooses the XML header. m_Version 9 wins over any SEPA version. Otherwise, for example,
        /// SEPA version 5 gives pain.001.001.03, 3 gives pain.001.003.03, and 2 falls to the
        /// pain.001.002.02 header. The other constructors set no header, and setSEPAHeader can
        /// supply one.
        /// </summary>
        public SEPAPayments(ClientInfo oClientInfo, int lSEPAVersion, int lVersion) :
            this(oClientInfo, lSEPAVersion)
        {
            m_Version = lVersion;
            if(m_Version == 9)
                m_SEPAHeader = "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.09\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.09 pain.001.001.09.xsd\">";
            else if (m_SEPAVersion == 4 || m_SEPAVersion == 5 || m_SEPAVersion == 6)
                m_SEPAHeader = "<Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.03\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:iso:std:iso:20022:tech:xsd:pain.001.001.03 pain.001.001.03.xsd\">";
            else if (m_SEPAVersion == 3)
                m_SEPAHeader = "<Document xsi:schemaLocation=\"urn:iso:std:iso:20022:tech:xsd:pain.001.003.03 pain.001.003.03.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"urn:iso:std:iso:20022:tech:xsd:pain.001.003.03\">";
            else
                m_SEPAHeader = "<Document xmlns=\"urn:swift:xsd:$pain.001.002.02\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"urn:swift:xsd:$pain.001.002.02 pain.001.002.02.xsd\">";
        }

        public SEPAPayments(ClientInfo oClientInfo) :
            this(oClientInfo, (int)0)
        {
        }

        public bool isValid()
        {
            return m_isValid;
        }

        /// <summary>
        /// Passing true also clears the collected error text, so the same object can be filled
        /// again after a failure.
        /// </summary>
        public void setValid(bool Valid = true)
        {
            m_isValid = Valid;
            if (Valid == true)
                m_ErrorText.bClear();
        }

        public string getErrorText()
        {
            return m_ErrorText.sString;
        }

        /// <summary>
        /// Counts only accepted payments, unlike m_ExchangeCount.
        /// </summary>
        public int getExchangeCount()
        {
            return m_Exchanges.Count();
        }

        public string getSumAmounts()
        {
            return getNumber(m_SumAmounts);
        }

        public string getMessageID()
        {
            return m_MessageID;
        }

        public void setPaymentSender(string Name, string IBAN, string BICNr)
        {
            setPaymentSender(Name, IBAN, BICNr, (string)null, (string)null, (string)null, (string)null);
        }

        /// <summary>
        /// Ignored while the object is invalid. The name and both IBAN and BIC pass through the
        /// base-class helpers before they are stored.
        /// </summary>
        public void setPaymentSender(string Name, string IBAN, string BICNr, string CompanyIdentifier, string CMMNumber, string sCurrUnit, string sCountry)
        {

            if (isValid())
            {
                // An empty name keeps the one stored earlier, so the check below fails only if no
                // name was ever set.
                if (Name.bIsNotNullOrEmpty())
                    m_Name = makeStringValid(Name);
                m_BICNr = getBIC(BICNr);
                m_IBAN = testIBAN(IBAN);
                if (!(string.IsNullOrEmpty(CompanyIdentifier) || string.IsNullOrEmpty(CMMNumber)))
                {
                    m_CompanyIdentifier = CompanyIdentifier;
                    m_CMMNumber = CMMNumber;
                }
                m_CurrUnit = sCurrUnit;
                m_Country = sCountry;
                // The sender is rejected when the name is empty or the processed IBAN is empty or
                // longer than 34 characters. Rejection clears the validity flag and appends a
                // message.
                if (StringFunctions.Len((object)m_Name) == 0 || StringFunctions.Len((object)m_IBAN) == 0 || StringFunctions.Len((object)m_IBAN) > 34)
                {

                    m_isValid = false;
                    m_ErrorText.bAppend("Die Versenderdaten entsprechen nicht den Anforderungen!" + StringFunctions.vbCrLf());
                }
            }
        }

        public void setSEPAHeader(string Header)
        {
            if (isValid() && Header.bIsNotNullOrEmpty())
                m_SEPAHeader = Header;
        }

        /// <summary>
        /// Dates earlier than the current moment are silently ignored, and the previous value
        /// stays. A date of today at midnight is usually already past and so is dropped.
        /// </summary>
        public void setSendDate(DateTime dtDate)
        {
            DateTime dtNow = DateTime.Now;
            if (isValid())
            {
                if (dtDate >= dtNow)
                    m_SendDate = dtDate;
            }
        }

        public void addPayment(string Name, string IBAN, string BICNr, string[] Purposes, Decimal Amount, string sOPNumber)
        {
            addPayment(Name, IBAN, BICNr, Purposes, Amount, sOPNumber, null);
        }

        /// <summary>
        /// Ignored while invalid. A payment is stored only with an IBAN of 1 to 34 characters and a
        /// positive cent amount. Otherwise the whole object becomes invalid.
        /// </summary>
        public void addPayment(string Name, string IBAN, string BICNr, string[] Purposes, Decimal Amount, string sOPNumber, PostalAddress oAddress)
        {

            if (isValid())
            {
                IBAN = testIBAN(IBAN);
                BICNr = getBIC(BICNr);
                // Converts euros to integer cents. For example, 12.34 becomes 1234.00 before the
                // conversion to int.
                int lAmount = DataTypeFunctions.glCInt((object)(Amount * new Decimal(100)));
                m_ExchangeCount++;

                DynamicObject obj;
                if (StringFunctions.Len((object)IBAN) > 0 && StringFunctions.Len((object)IBAN) <= 34 && lAmount > 0)
                {
                    obj = new DynamicObject();
                    obj.set_Prop("ReceiverName", (object)makeStringValid(Name));
                    // The IBAN is stored under ReceiverBankNumber and the BIC under
                    // ReceiverAccountNumber. getTransactionData and ToString read them back by
                    // these same keys.
                    obj.set_Prop("ReceiverBankNumber", (object)IBAN);
                    obj.set_Prop("ReceiverAccountNumber", (object)BICNr);
                    obj.set_Prop("Amount", (object)lAmount);
                    obj.set_Prop("OPNumber", (object)makeStringValid(sOPNumber));
                    if(oAddress != null)
                    {
                        obj.set_Prop("Country", (object)oAddress.Country);
                    }
                    // Empty purposes are skipped and the rest are renumbered from 1. For example,
                    // {"A", "", "B"} yields Purpose1 "A", Purpose2 "B" and PurposeCount 2.
                    int num1 = 0;
                    int num2 = BasicFunctions.UBound((System.Array)Purposes);
                    for (int index = 0; index <= num2; index++)
                    {
                        if (Purposes[index].bIsNotNullOrEmpty())
                        {
                            ++num1;
                            obj.set_Prop("Purpose" + num1.ToString(), (object)makeStringValid(Purposes[index]));
                        }
                    }
                    obj.set_Prop("PurposeCount", (object)num1);
                    m_Exchanges.Add((object)obj);
                    m_SumAmounts += lAmount;
                }
                else
                {
                    m_isValid = false;
                    // The second line of the message names a bad IBAN when the amount was
                    // positive, and a non-positive amount otherwise.
                    m_ErrorText.bAppend("Die Transaktionsdaten #" + m_ExchangeCount.ToString() + " entsprechen nicht den Anforderungen!" + StringFunctions.vbCrLf() + BasicFunctions.IIf((lAmount > 0), "Ungültige IBAN Nummer!", "Der Betrag sollte größer als 0 sein."));
                }
            }
        }


        /// <summary>
        /// Handlers of the before event can supply the whole result by setting "Return" and
        /// "SepaContent" on the event object. Handlers of the after event can replace the built
        /// content, because the returned value is read back from that object.
        /// </summary>
        public override string getSEPAContent()
        {
            var obj = new DynamicObject();
            obj.set_Prop("Sepa", (object)this);
            SysEvents.gbRaiseBeforeEventObject(m_oClientInfo, nameof(SEPAPayments), "GetSepaContent", "", (object)obj);
            if (obj.get_bProp("Return", false))
                return obj.get_sProp("SepaContent", "");
            // Clears output from any earlier call, so the content is rebuilt each time and new
            // message, payment and transaction IDs are drawn.
            m_SEPAContent.bClear();
            if (isValid())
            {
                m_SEPAContent.bAppend("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + StringFunctions.vbCrLf());
                m_SEPAContent.bAppend(m_SEPAHeader + StringFunctions.vbCrLf());

                // SEPA versions below 3 use the pain.001.001.02 root element. Version 3 and above
                // use CstmrCdtTrfInitn.
                if (m_SEPAVersion < 3)
                    m_SEPAContent.bAppend(setLevel(1) + "<pain.001.001.02>" + StringFunctions.vbCrLf());
                else
                    m_SEPAContent.bAppend(setLevel(1) + "<CstmrCdtTrfInitn>" + StringFunctions.vbCrLf());
                // Each section is appended only if the object is still valid after building it. A
                // failure inside leaves the section out, and the check at the end then empties the
                // whole buffer.
                if (getExchangeCount() > 0)
                {
                    string str;
                    str = getGroupHeader();
                    if (isValid())
                        m_SEPAContent.bAppend(str);
                    if (isValid())
                    {
                        str = getPaymentInfos();
                        if (isValid())
                            m_SEPAContent.bAppend(str);
                    }
                }
                else
                {
                    m_isValid = false;
                    m_ErrorText.bAppend("Es wurden keine Transaktionsdaten übergeben!" + StringFunctions.vbCrLf());
                }

                if (m_SEPAVersion < 3)
                    m_SEPAContent.bAppend(setLevel(1) + "</pain.001.001.02>" + StringFunctions.vbCrLf());
                else
                    m_SEPAContent.bAppend(setLevel(1) + "</CstmrCdtTrfInitn>" + StringFunctions.vbCrLf());
                m_SEPAContent.bAppend("</Document>");

            }
            // An invalid object always yields an empty string here, before the after event runs.
            if (!isValid())
                m_SEPAContent.bClear();
            obj.set_Prop("Sepa", (object)this);
            obj.set_Prop("SepaContent", (object)m_SEPAContent.sString);
            SysEvents.gbRaiseAfterEventObject(m_oClientInfo, nameof(SEPAPayments), "GetSepaContent", "", (object)obj);
            return obj.get_sProp("SepaContent", "");

        }

        /// <summary>
        /// Produces a readable summary of sender, payments and control data, for diagnostics only.
        /// The send date line shows the current time when no date was set.
        /// </summary>
        public override string ToString()
        {
            int i = 0;
            int LBound;
            System.Text.StringBuilder oSB = new System.Text.StringBuilder();
            oSB.AppendLine("SEPA-Klasse für Überweisungen");
            oSB.AppendLine("-----------------------------");

            oSB.AppendLine("Versenderdaten:");
            oSB.AppendLine("-----------------------------");
            oSB.AppendLine("Name:" + m_Name + ":");
            oSB.AppendLine("IBAN:" + m_IBAN + ":");
            oSB.AppendLine("BIC (Swift):" + m_BICNr + ":");
            if (m_SendDate > DateTime.MinValue)
                oSB.AppendLine("Versendedatum:" + m_SendDate.ToString() + ":");
            else
                oSB.AppendLine("Versendedatum:" + DateTime.Now.ToString() + ":");

            oSB.AppendLine("-----------------------------");
            oSB.AppendLine("Transaktionendaten:");
            foreach (DynamicObject obj in (System.Collections.IEnumerable)m_Exchanges)
            {
                ++i;
                oSB.AppendLine("-----------------------------");
                oSB.AppendLine("Transaktion #" + i.ToString() + ":");
                oSB.AppendLine("Name:" + obj.get_sProp("ReceiverName", "") + ":");
                oSB.AppendLine("IBAN:" + obj.get_sProp("ReceiverBankNumber", "") + ":");
                oSB.AppendLine("BICNr:" + obj.get_sProp("ReceiverAccountNumber", "") + ":");
                oSB.AppendLine("Betrag (Cent):" + obj.get_sProp("Amount", "") + ":");
                LBound = obj.get_lProp("PurposeCount", 0);
                oSB.AppendLine("Anzahl Verwendungszwecke:" + LBound.ToString() + ":");
                int num1 = LBound;
                for (int index = 1; index <= num1; ++index)
                    oSB.AppendLine("Verwendungszweck " + index.ToString() + ":" + obj.get_sProp("Purpose" + index.ToString(), "") + ":");
            }
            oSB.AppendLine("-----------------------------");
            oSB.AppendLine("Kontrolldaten:");
            oSB.AppendLine("-----------------------------");
            oSB.AppendLine("SEPA-NachrichtenID:" + getMessageID() + ":");
            // The message ID is empty until getSEPAContent has run, because only getGroupHeader
            // assigns it.
            oSB.AppendLine("Kontrollsumme:" + getSumAmounts() + ":");

            return oSB.ToString();
        }

        /// <summary>
        /// Writes the GrpHdr block. It draws a new message number, and a number of 0 or below
        /// clears the validity flag and empties the result.
        /// </summary>
        private string getGroupHeader()
        {
            FastString oFStr = new FastString();
            oFStr.bAppend(setLevel(2) + "<GrpHdr>" + StringFunctions.vbCrLf());
            int LBound = RecordID.glGetNextRecordID(m_oClientInfo, "SEPA_MsgID");
            m_MessageID = "MSG" + LBound.ToString();
            if (LBound > 0)
                oFStr.bAppend(setLevel(3) + "<MsgId>MSG" + LBound.ToString() + "</MsgId>" + StringFunctions.vbCrLf());
            else
            {
                m_isValid = false;
                m_ErrorText.bAppend("Es konnte keine MessageIdentification gebildet werden!" + StringFunctions.vbCrLf());
            }
            if (isValid())
            {
                FastString str1 = oFStr;
                string[] strArray = new string[5];
                strArray[0] = setLevel(3);
                strArray[1] = "<CreDtTm>";
                int index = 2;
                DateTime dateTime = DateTime.Now;
                dateTime = dateTime.ToUniversalTime();
                // The creation time is converted to UTC before formatting, so the trailing Z is
                // correct.
                string str2 = dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ");
                strArray[index] = str2;
                strArray[3] = "</CreDtTm>";
                strArray[4] = StringFunctions.vbCrLf();
                string str3 = string.Concat(strArray);
                str1.bAppend(str3);
                // NbOfTxs and CtrlSum describe every stored payment. getPaymentInfos checks later
                // that all of them were really written.
                oFStr.bAppend(setLevel(3) + "<NbOfTxs>" + getExchangeCount().ToString() + "</NbOfTxs>" + StringFunctions.vbCrLf());
                oFStr.bAppend(setLevel(3) + "<CtrlSum>" + getNumber(m_SumAmounts) + "</CtrlSum>" + StringFunctions.vbCrLf());
                // The Grpg element exists only in the pre-3 schema.
                if (m_SEPAVersion < 3)
                    oFStr.bAppend(setLevel(3) + "<Grpg>MIXD</Grpg>" + StringFunctions.vbCrLf());
                oFStr.bAppend(setLevel(3) + "<InitgPty>" + StringFunctions.vbCrLf());
                oFStr.bAppend(setLevel(4) + "<Nm>" + setData(m_Name, 70) + "</Nm>" + StringFunctions.vbCrLf());
                // The initiating party gets an organisation Id with scheme CUST only when a
                // company identifier was stored.
                if (!string.IsNullOrEmpty(m_CompanyIdentifier))
                {
                    oFStr.bAppend(setLevel(4) + "<Id>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(5) + "<OrgId>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(6) + "<Othr>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(7) + "<Id>" + setData(m_CompanyIdentifier, 35) + "</Id>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(7) + "<SchmeNm>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(8) + "<Cd>CUST</Cd>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(7) + "</SchmeNm>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(6) + "</Othr>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(5) + "</OrgId>" + StringFunctions.vbCrLf());
                    oFStr.bAppend(setLevel(4) + "</Id>" + StringFunctions.vbCrLf());
                }
                oFStr.bAppend(setLevel(3) + "</InitgPty>" + StringFunctions.vbCrLf());
            }
            oFStr.bAppend(setLevel(2) + "</GrpHdr>" + StringFunctions.vbCrLf());
            if (!isValid())
                oFStr.bClear();
            return oFStr.sString;
        }//getGroupHeader

        /// <summary>
        /// Writes a single PmtInf block that holds every transaction. The transactions are built
        /// first into a separate buffer, so their count and sum are known before the header
        /// elements that need them.
        /// </summary>
        private string getPaymentInfos()
        {
            string str3;
            string str4;
            FastString str2 = new FastString();
            System.Text.StringBuilder stringBuilder;
            int num1;
            str2.bClear();
            str2.bAppend(setLevel(2) + "<PmtInf>" + StringFunctions.vbCrLf());
            // Draws a new payment-info number. A number of 0 or below clears the validity flag,
            // and the block is then emptied at the end.
            int LBound = RecordID.glGetNextRecordID(m_oClientInfo, "SEPA_PmtID");
            if (LBound > 0)
                str2.bAppend(setLevel(3) + "<PmtInfId>PMT" + LBound.ToString() + "</PmtInfId>" + StringFunctions.vbCrLf());
            else
            {
                m_isValid = false;
                m_ErrorText.bAppend("Es konnte keine PaymentInformationIdentification gebildet werden!" + StringFunctions.vbCrLf());
            }
            int num3 = 0;
            if (isValid())
            {
                str2.bAppend(setLevel(3) + "<PmtMtd>TRF</PmtMtd>" + StringFunctions.vbCrLf());
                // The batch booking flag is written as "true" or "false" in lower case, and only
                // for SEPA version 3 and above.
                if (m_SEPAVersion >= 3)
                    str2.bAppend(setLevel(3) + "<BtchBookg>" + bBatchBookingIndicator.ToString().ToLower() + "</BtchBookg>" + StringFunctions.vbCrLf());
                stringBuilder = new System.Text.StringBuilder();
                num1 = 0;
                // Transactions that come back empty are not counted or summed. getTransactionData
                // returns empty only after it has cleared the validity flag.
                foreach (DynamicObject obj in (System.Collections.IEnumerable)m_Exchanges)
                {
                    str3 = getTransactionData(obj);
                    if (str3.bIsNotNullOrEmpty())
                    {
                        ++num3;
                        num1 += obj.get_lProp("Amount", 0);
                        stringBuilder.Append(str3);
                    }
                }
                // Returns at once without closing PmtInf. The object is invalid at this point, so
                // getSEPAContent discards the output anyway.
                if (num3 == 0)
                {
                    m_isValid = false;
                    m_ErrorText.bAppend("Es konnten keine Transaktionen ausgegeben werden!" + StringFunctions.vbCrLf());
                    str4 = string.Empty;
                    return str4;
                }
                // Only SEPA versions 5 and 6 repeat NbOfTxs and CtrlSum at payment-info level,
                // using the count and sum of the written transactions.
                if (m_SEPAVersion == 5 || m_SEPAVersion == 6)
                {
                    str2.bAppend(setLevel(3) + "<NbOfTxs>" + num3.ToString() + "</NbOfTxs>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(3) + "<CtrlSum>" + getNumber(num1) + "</CtrlSum>" + StringFunctions.vbCrLf());
                }
                str2.bAppend(setLevel(3) + "<PmtTpInf>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(4) + "<SvcLvl>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(5) + "<Cd>SEPA</Cd>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(4) + "</SvcLvl>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(3) + "</PmtTpInf>" + StringFunctions.vbCrLf());
                // The execution date falls back to today when setSendDate never stored a date.
                if (m_SendDate > DateTime.MinValue)
                    str2.bAppend(setLevel(3) + "<ReqdExctnDt>" + m_SendDate.ToString("yyyy-MM-dd") + "</ReqdExctnDt>" + StringFunctions.vbCrLf());
                else
                    str2.bAppend(setLevel(3) + "<ReqdExctnDt>" + DateTime.Now.ToString("yyyy-MM-dd") + "</ReqdExctnDt>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(3) + "<Dbtr>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(4) + "<Nm>" + setData(m_Name, 70) + "</Nm>" + StringFunctions.vbCrLf());

                // The debtor country is written only when it has exactly two characters. Version 9
                // uses CtryOfRes, and other versions use PstlAdr/Ctry.
                if (!string.IsNullOrEmpty(m_Country))
                {
                    if(m_Country.Length == 2)
                    {
                        if(m_Version == 9)
                        {
                            str2.bAppend(setLevel(4) + "<CtryOfRes>" + m_Country + "</CtryOfRes>" + StringFunctions.vbCrLf());
                        }
                        else
                        {
                            str2.bAppend(setLevel(4) + "<PstlAdr>" + StringFunctions.vbCrLf());
                            str2.bAppend(setLevel(5) + "<Ctry>" + m_Country + "</Ctry>" + StringFunctions.vbCrLf());
                            str2.bAppend(setLevel(4) + "</PstlAdr>" + StringFunctions.vbCrLf());
                        }
                    }
                }
                // The CMM number becomes the debtor's organisation Id with scheme BANK.
                if (!string.IsNullOrEmpty(m_CMMNumber))
                {
                    str2.bAppend(setLevel(4) + "<Id>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(5) + "<OrgId>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(6) + "<Othr>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(7) + "<Id>" + setData(m_CMMNumber, 35) + "</Id>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(7) + "<SchmeNm>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(8) + "<Cd>BANK</Cd>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(7) + "</SchmeNm>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(6) + "</Othr>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(5) + "</OrgId>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(4) + "</Id>" + StringFunctions.vbCrLf());
                }

                
                str2.bAppend(setLevel(3) + "</Dbtr>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(3) + "<DbtrAcct>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(4) + "<Id>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(5) + "<IBAN>" + setData(m_IBAN, 34) + "</IBAN>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(4) + "</Id>" + StringFunctions.vbCrLf());
                if (!string.IsNullOrEmpty(m_CurrUnit))
                {
                    str2.bAppend(setLevel(4) + "<Ccy>" + setData(m_CurrUnit, 3) + "</Ccy>" + StringFunctions.vbCrLf());
                }
                str2.bAppend(setLevel(3) + "</DbtrAcct>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(3) + "<DbtrAgt>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(4) + "<FinInstnId>" + StringFunctions.vbCrLf());

                // With SEPA version 3 or above, an empty sender BIC is replaced by Othr/Id
                // NOTPROVIDED. Otherwise a BIC or BICFI element is written.
                string str6 = setData(m_BICNr, 11);
                if (string.IsNullOrEmpty(str6) && (m_SEPAVersion >= 3))
                {
                    str2.bAppend(setLevel(5) + "<Othr>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(6) + "<Id>NOTPROVIDED</Id>" + StringFunctions.vbCrLf());
                    str2.bAppend(setLevel(5) + "</Othr>" + StringFunctions.vbCrLf());
                }
                else
                {
                    if(m_Version == 9)
                    {
                        str2.bAppend(setLevel(5) + "<BICFI>" + str6 + "</BICFI>" + StringFunctions.vbCrLf());
                    }
                    else
                    {
                        str2.bAppend(setLevel(5) + "<BIC>" + str6 + "</BIC>" + StringFunctions.vbCrLf());
                    }
                }

                // The two-letter country is repeated in the debtor agent's postal address, except
                // under version 9.
                if (!string.IsNullOrEmpty(m_Country))
                {
                    if(m_Country.Length == 2 && (m_Version != 9))
                    {
                        str2.bAppend(setLevel(5) + "<PstlAdr>" + StringFunctions.vbCrLf());
                        str2.bAppend(setLevel(6) + "<Ctry>" + m_Country + "</Ctry>" + StringFunctions.vbCrLf());
                        str2.bAppend(setLevel(5) + "</PstlAdr>" + StringFunctions.vbCrLf());
                    }
                }

                str2.bAppend(setLevel(4) + "</FinInstnId>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(3) + "</DbtrAgt>" + StringFunctions.vbCrLf());
                str2.bAppend(setLevel(3) + "<ChrgBr>SLEV</ChrgBr>" + StringFunctions.vbCrLf());
                str2.bAppend(stringBuilder.ToString());
                // Every stored payment must have been written. For example, if two payments of
                // 1000 and 250 cents were stored and only 1000 was written, 1250 differs from 1000
                // and the block is rejected.
                if (!(m_SumAmounts == m_SumTrans))
                {
                    m_isValid = false;
                    m_ErrorText.bAppend("Die Zahlungsbeträge stimmen nicht überein!" + StringFunctions.vbCrLf());
                }
            }
            str2.bAppend(setLevel(2) + "</PmtInf>" + StringFunctions.vbCrLf());
            if (!isValid())
                str2.bClear();
            str4 = str2.sString;
            return str4;
        }//getPaymentInfos

        /// <summary>
        /// Writes one CdtTrfTxInf block for a stored payment and draws a new transaction number for
        /// it. On success it adds the payment's amount to m_SumTrans, and on failure it returns an
        /// empty string.
        /// </summary>
        private string getTransactionData(DynamicObject oDyn)
        {
            FastString fastString = new FastString();
            fastString.bAppend(setLevel(3) + "<CdtTrfTxInf>" + StringFunctions.vbCrLf());
            int LBound = RecordID.glGetNextRecordID(m_oClientInfo, "SEPA_TxID");
            if (LBound > 0)
            {
                // The end-to-end ID is "TX", the number, a space and the open-item number, cut to
                // 35 characters. For example, number 42 and "R-100" give "TX42 R-100".
                string str = "TX" + LBound.ToString() + " " + oDyn.get_sProp("OPNumber", "");
                string s = makeStringValid(str);
                string LBoundString = StringFunctions.Left((object)s, 35);
                fastString.bAppend(setLevel(4) + "<PmtId>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(5) + "<EndToEndId>" + LBoundString + "</EndToEndId>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(4) + "</PmtId>" + StringFunctions.vbCrLf());
            }
            else
            {
                m_isValid = false;
                m_ErrorText.bAppend("Es konnte keine EndToEndIdentification gebildet werden!" + StringFunctions.vbCrLf());
            }
            if (isValid())
            {
                fastString.bAppend(setLevel(4) + "<Amt>" + StringFunctions.vbCrLf());
                // The currency attribute is always EUR, and the amount is passed in cents to
                // getNumber.
                fastString.bAppend(setLevel(5) + "<InstdAmt Ccy=\"EUR\">" + getNumber(oDyn.get_lProp("Amount", 0)) + "</InstdAmt>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(4) + "</Amt>" + StringFunctions.vbCrLf());
                string s = setData(oDyn.get_sProp("ReceiverAccountNumber", ""), 11);

                // With SEPA version 3 or above, an empty receiver BIC leaves out the whole CdtrAgt
                // block. Lower versions always write it.
                if (string.IsNullOrEmpty(s) && (m_SEPAVersion >= 3))
                {
                }
                else
                {
                    fastString.bAppend(setLevel(4) + "<CdtrAgt>" + StringFunctions.vbCrLf());
                    fastString.bAppend(setLevel(5) + "<FinInstnId>" + StringFunctions.vbCrLf());
                    
                    if(m_Version == 9)
                    {
                        fastString.bAppend(setLevel(6) + "<BICFI>" + s + "</BICFI>" + StringFunctions.vbCrLf());
                    }
                    else
                    {
                        fastString.bAppend(setLevel(6) + "<BIC>" + s + "</BIC>" + StringFunctions.vbCrLf());
                    }

                    fastString.bAppend(setLevel(5) + "</FinInstnId>" + StringFunctions.vbCrLf());
                    fastString.bAppend(setLevel(4) + "</CdtrAgt>" + StringFunctions.vbCrLf());
                }
                fastString.bAppend(setLevel(4) + "<Cdtr>" + StringFunctions.vbCrLf());

                fastString.bAppend(setLevel(5) + "<Nm>" + setData(oDyn.get_sProp("ReceiverName", ""), 70) + "</Nm>" + StringFunctions.vbCrLf());

                // The country is present only if a PostalAddress was passed to addPayment.
                string Country = oDyn.get_sProp("Country", "");

                if (!string.IsNullOrEmpty(Country))
                {
                    if(m_Version == 9)
                    {
                        fastString.bAppend(setLevel(5) + "<CtryOfRes>" + setData(Country, 2) + "</CtryOfRes>" + StringFunctions.vbCrLf());
                    }
                    else
                    {
                        fastString.bAppend(setLevel(5) + "<PstlAdr><Ctry>" + setData(Country, 2) + "</Ctry></PstlAdr>" + StringFunctions.vbCrLf());
                    }
                }

                fastString.bAppend(setLevel(4) + "</Cdtr>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(4) + "<CdtrAcct>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(5) + "<Id>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(6) + "<IBAN>" + setData(oDyn.get_sProp("ReceiverBankNumber", ""), 34) + "</IBAN>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(5) + "</Id>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(4) + "</CdtrAcct>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(4) + "<RmtInf>" + StringFunctions.vbCrLf());
                // All stored purposes go through getRemittanceInfos into a single Ustrd element,
                // with 140 as the length argument.
                fastString.bAppend(setLevel(5) + "<Ustrd>" + getRemittanceInfos(oDyn, 140) + "</Ustrd>" + StringFunctions.vbCrLf());
                fastString.bAppend(setLevel(4) + "</RmtInf>" + StringFunctions.vbCrLf());
            }
            fastString.bAppend(setLevel(3) + "</CdtTrfTxInf>" + StringFunctions.vbCrLf());
            // m_SumTrans grows only for transactions that were written, which is the value
            // getPaymentInfos compares against m_SumAmounts.
            if (!isValid())
                fastString.bClear();
            else
                m_SumTrans += oDyn.get_lProp("Amount", 0);
            return fastString.sString;
        }//getTransactionData

    }
}
