// camt.053.001.08 schema types (ISO 20022) beside Camt05300108.cs: the elements the import reads; unknown elements are skipped.
using System;
using System.Xml.Serialization;

namespace dorrador.TalsaLor.Accounting.AccountingImport.Camt05300108
{
    /// <summary>
    /// The XmlType namespace binds these elements to camt.053.001.08, so same-named elements of
    /// another camt namespace do not match these types.
    /// </summary>
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class AccountStatement9
    {
        public string Id { get; set; }
        public decimal ElctrncSeqNb { get; set; }
        /// <summary>
        /// Set by XmlSerializer only when ElctrncSeqNb was present; when false the 0 in
        /// ElctrncSeqNb carries no meaning.
        /// </summary>
        [XmlIgnore] public bool ElctrncSeqNbSpecified { get; set; }
        public decimal LglSeqNb { get; set; }
        /// <summary>
        /// Same presence flag for LglSeqNb.
        /// </summary>
        [XmlIgnore] public bool LglSeqNbSpecified { get; set; }
        /// <summary>
        /// Typed as DateTime, so a text that is not a valid xs:dateTime makes deserialization
        /// throw.
        /// </summary>
        public DateTime CreDtTm { get; set; }
        public CashAccount39 Acct { get; set; }
        [XmlElement("Bal")] public CashBalance8[] Bal { get; set; }
        /// <summary>
        /// Each Ntry element becomes one entry, in document order.
        /// </summary>
        [XmlElement("Ntry")] public ReportEntry10[] Ntry { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class CashAccount39
    {
        public AccountIdentification4Choice Id { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class CashAccount38
    {
        /// <summary>
        /// Same Id shape as CashAccount39, used for debtor and creditor accounts instead of the
        /// statement account.
        /// </summary>
        public AccountIdentification4Choice Id { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class AccountIdentification4Choice
    {
        /// <summary>
        /// IBAN yields a string in Item, Othr a GenericAccountIdentification1; callers test the
        /// runtime type to pick the account number.
        /// </summary>
        [XmlElement("IBAN", typeof(string)), XmlElement("Othr", typeof(GenericAccountIdentification1))] public object Item { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class GenericAccountIdentification1
    {
        public string Id { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class CashBalance8
    {
        public BalanceType13 Tp { get; set; }
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        public CreditDebitCode CdtDbtInd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class BalanceType13
    {
        public BalanceType10Choice CdOrPrtry { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class BalanceType10Choice
    {
        public string Cd { get; set; }
        public string Prtry { get; set; }
        /// <summary>
        /// Cd and Prtry are plain strings, so any code is accepted without enum checking; Item
        /// prefers Cd, e.g. Cd CLBD gives CLBD, only Prtry gives Prtry, and neither gives null.
        /// </summary>
        [XmlIgnore] public string Item => Cd ?? Prtry;
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class ActiveOrHistoricCurrencyAndAmount
    {
        [XmlAttribute] public string Ccy { get; set; }
        /// <summary>
        /// Ccy from the attribute, Value from the element text: &lt;Amt
        /// Ccy="EUR"&gt;45.10&lt;/Amt&gt; gives EUR and 45.10.
        /// </summary>
        [XmlText] public decimal Value { get; set; }
    }
    /// <summary>
    /// An unknown indicator code makes deserialization throw; a missing CdtDbtInd reads as CRDT,
    /// the first member.
    /// </summary>
    [XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")] public enum CreditDebitCode { CRDT, DBIT }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class ReportEntry10
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        public CreditDebitCode CdtDbtInd { get; set; }
        /// <summary>
        /// Sts is a choice object rather than an enum, so it is null when absent and accepts any
        /// code.
        /// </summary>
        public EntryStatus1Choice Sts { get; set; }
        public DateAndDateTime2Choice BookgDt { get; set; }
        public DateAndDateTime2Choice ValDt { get; set; }
        public string AcctSvcrRef { get; set; }
        public Charges6 Chrgs { get; set; }
        [XmlElement("NtryDtls")] public EntryDetails9[] NtryDtls { get; set; }
        public string AddtlNtryInf { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class EntryStatus1Choice
    {
        public string Cd { get; set; }
        public string Prtry { get; set; }
        /// <summary>
        /// Same Cd-before-Prtry rule as BalanceType10Choice, e.g. Cd BOOK gives BOOK.
        /// </summary>
        [XmlIgnore] public string Item => Cd ?? Prtry;
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class DateAndDateTime2Choice
    {
        [XmlElement(DataType = "date")] public DateTime Dt { get; set; }
        [XmlIgnore] public bool DtSpecified { get; set; }
        public DateTime DtTm { get; set; }
        /// <summary>
        /// DtSpecified is set only when Dt was present; otherwise Item returns DtTm,
        /// DateTime.MinValue when neither was given.
        /// </summary>
        [XmlIgnore] public DateTime Item => DtSpecified ? Dt : DtTm;
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class Charges6
    {
        public ActiveOrHistoricCurrencyAndAmount TtlChrgsAndTaxAmt { get; set; }
        /// <summary>
        /// Each Rcrd becomes one charge record; TtlChrgsAndTaxAmt is a separate total.
        /// </summary>
        [XmlElement("Rcrd")] public ChargesRecord3[] Rcrd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class ChargesRecord3
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class EntryDetails9
    {
        /// <summary>
        /// One NtryDtls may list several TxDtls transactions, one array item each.
        /// </summary>
        [XmlElement("TxDtls")] public EntryTransaction10[] TxDtls { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class EntryTransaction10
    {
        public TransactionReferences6 Refs { get; set; }
        /// <summary>
        /// Unlike the entry, this transaction type has no Amt of its own; amounts come from the
        /// AmtDtls blocks.
        /// </summary>
        public AmountAndCurrencyExchange3 AmtDtls { get; set; }
        public Charges6 Chrgs { get; set; }
        public TransactionParties6 RltdPties { get; set; }
        public RemittanceInformation16 RmtInf { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class TransactionReferences6
    {
        /// <summary>
        /// The bank's reference for this transaction, separate from the entry-level AcctSvcrRef.
        /// </summary>
        public string AcctSvcrRef { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class AmountAndCurrencyExchange3
    {
        public AmountAndCurrencyExchangeDetails3 InstdAmt { get; set; }
        /// <summary>
        /// Either amount block stays null when its element is absent.
        /// </summary>
        public AmountAndCurrencyExchangeDetails3 TxAmt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class AmountAndCurrencyExchangeDetails3
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class TransactionParties6
    {
        /// <summary>
        /// Parties are wrapped in Party40Choice; a missing party element leaves the property null.
        /// </summary>
        public Party40Choice Dbtr { get; set; }
        public CashAccount38 DbtrAcct { get; set; }
        public Party40Choice UltmtDbtr { get; set; }
        public Party40Choice Cdtr { get; set; }
        public CashAccount38 CdtrAcct { get; set; }
        public Party40Choice UltmtCdtr { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class Party40Choice
    {
        /// <summary>
        /// Item receives a PartyIdentification135 for Pty and a
        /// BranchAndFinancialInstitutionIdentification6 for Agt, so callers test its type before
        /// reading it.
        /// </summary>
        [XmlElement("Pty", typeof(PartyIdentification135)), XmlElement("Agt", typeof(BranchAndFinancialInstitutionIdentification6))] public object Item { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class BranchAndFinancialInstitutionIdentification6
    {
        public FinancialInstitutionIdentification18 FinInstnId { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class FinancialInstitutionIdentification18
    {
        /// <summary>
        /// BIC and name of a financial institution acting as a party.
        /// </summary>
        public string BICFI { get; set; }
        public string Nm { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class RemittanceInformation16
    {
        /// <summary>
        /// Unstructured lines repeat in order; Strd blocks carry structured references.
        /// </summary>
        [XmlElement("Ustrd")] public string[] Ustrd { get; set; }
        [XmlElement("Strd")] public StructuredRemittanceInformation16[] Strd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class StructuredRemittanceInformation16
    {
        public CreditorReferenceInformation2 CdtrRefInf { get; set; }
        /// <summary>
        /// Additional remittance lines repeat and stay in document order.
        /// </summary>
        [XmlElement("AddtlRmtInf")] public string[] AddtlRmtInf { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class CreditorReferenceInformation2
    {
        /// <summary>
        /// Creditor reference text of a structured remittance block.
        /// </summary>
        public string Ref { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class Pagination1
    {
        public string PgNb { get; set; }
        /// <summary>
        /// PgNb stays text; LastPgInd is a non-nullable bool and reads false when the element is
        /// absent.
        /// </summary>
        public bool LastPgInd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class OriginalBusinessQuery1
    {
        public string MsgId { get; set; }
        public string MsgNmId { get; set; }
        /// <summary>
        /// Typed as DateTime, so it must be valid xs:dateTime text when present.
        /// </summary>
        public DateTime CreDtTm { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class Contact4
    {
        public string Nm { get; set; }
        public string PhneNb { get; set; }
        /// <summary>
        /// All three contact fields are optional strings, null when absent.
        /// </summary>
        public string EmailAdr { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
    public class Party38Choice
    {
        /// <summary>
        /// XmlAnyElement collects every child element as a raw XmlElement, so no typed mapping
        /// happens here.
        /// </summary>
        [XmlAnyElement] public System.Xml.XmlElement[] Any { get; set; }
    }
    /// <summary>
    /// Codes map by exact member name; an unlisted code makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")] public enum AddressType2Code { ADDR, PBOX, HOME, BIZZ, MLTO, DLVY }
    [XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")] public enum UnitOfMeasure1Code { PIEC, TONS, FOOT, GBGA, USGA, GRAM, INCH, KILO, PUND, METR, CMET, MMET, LITR, CELI, MILI, GBOU, USOU, GBQA, USQA, GBPI, USPI, MILE, KMET, YARD, SQKI, HECT, ARES, SMET, SCMT, SMIL, SQMI, SQYA, SQFO, SQIN, ACRE }
}
