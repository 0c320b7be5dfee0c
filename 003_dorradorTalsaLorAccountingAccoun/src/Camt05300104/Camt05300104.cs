// camt.053.001.04 schema types (ISO 20022), the elements the import reads; unknown elements are skipped.
using System;
using System.Xml.Serialization;

namespace dorrador.TalsaLor.Accounting.AccountingImport.Camt05300104
{
    /// <summary>
    /// XmlRoot and XmlType bind every element to the camt.053.001.04 namespace, so XmlSerializer
    /// rejects a Document root in any other namespace with an exception.
    /// </summary>
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04"), XmlRoot(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04", IsNullable = false)]
    public class Document
    {
        /// <summary>
        /// The single BkToCstmrStmt element holds the group header and the statements.
        /// </summary>
        public BankToCustomerStatementV04 BkToCstmrStmt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class BankToCustomerStatementV04
    {
        public GroupHeader58 GrpHdr { get; set; }
        /// <summary>
        /// Repeated Stmt elements fill the array directly; one message may carry several account
        /// statements.
        /// </summary>
        [XmlElement("Stmt")] public AccountStatement4[] Stmt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class GroupHeader58
    {
        public string MsgId { get; set; }
        /// <summary>
        /// Typed as DateTime, so the text must be a valid xs:dateTime or deserialization throws.
        /// </summary>
        public DateTime CreDtTm { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class AccountStatement4
    {
        public string Id { get; set; }
        public decimal ElctrncSeqNb { get; set; }
        /// <summary>
        /// Set by XmlSerializer only when ElctrncSeqNb was present; a false flag means the 0 in
        /// ElctrncSeqNb is not a real number.
        /// </summary>
        [XmlIgnore] public bool ElctrncSeqNbSpecified { get; set; }
        public decimal LglSeqNb { get; set; }
        /// <summary>
        /// Same presence flag for LglSeqNb.
        /// </summary>
        [XmlIgnore] public bool LglSeqNbSpecified { get; set; }
        public DateTime CreDtTm { get; set; }
        public CashAccount25 Acct { get; set; }
        [XmlElement("Bal")] public CashBalance3[] Bal { get; set; }
        /// <summary>
        /// Each Ntry element becomes one booking entry in document order.
        /// </summary>
        [XmlElement("Ntry")] public ReportEntry4[] Ntry { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class CashAccount25
    {
        public AccountIdentification4Choice Id { get; set; }
    }
    /// <summary>
    /// Same shape as CashAccount25 but used for debtor and creditor accounts of a transaction.
    /// </summary>
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class CashAccount24
    {
        public AccountIdentification4Choice Id { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class AccountIdentification4Choice
    {
        /// <summary>
        /// IBAN yields a string in Item, Othr a GenericAccountIdentification1 whose Id holds the
        /// other account number; check Item's runtime type.
        /// </summary>
        [XmlElement("IBAN", typeof(string)), XmlElement("Othr", typeof(GenericAccountIdentification1))] public object Item { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class GenericAccountIdentification1
    {
        public string Id { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class CashBalance3
    {
        public BalanceType12 Tp { get; set; }
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        /// <summary>
        /// Which way the balance points, CRDT or DBIT, independent of Amt.
        /// </summary>
        public CreditDebitCode CdtDbtInd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class BalanceType12
    {
        public BalanceType5Choice CdOrPrtry { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class BalanceType5Choice
    {
        /// <summary>
        /// Item receives a BalanceType12Code for Cd and a string for Prtry.
        /// </summary>
        [XmlElement("Cd", typeof(BalanceType12Code)), XmlElement("Prtry", typeof(string))] public object Item { get; set; }
    }
    /// <summary>
    /// Codes map by exact member name; a code missing from this list makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")] public enum BalanceType12Code { XPCD, OPAV, ITAV, CLAV, FWAV, CLBD, ITBD, OPBD, PRCD, INFO }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class ActiveOrHistoricCurrencyAndAmount
    {
        [XmlAttribute] public string Ccy { get; set; }
        /// <summary>
        /// &lt;Amt Ccy="CHF"&gt;100.00&lt;/Amt&gt; gives Ccy CHF and Value 100.00; direction is
        /// carried by CdtDbtInd.
        /// </summary>
        [XmlText] public decimal Value { get; set; }
    }
    [XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")] public enum CreditDebitCode { CRDT, DBIT }
    [XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")] public enum EntryStatus2Code { BOOK, PDNG, INFO }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class ReportEntry4
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        public CreditDebitCode CdtDbtInd { get; set; }
        /// <summary>
        /// A missing Sts keeps default BOOK and a missing CdtDbtInd keeps CRDT, since both are
        /// non-nullable enums.
        /// </summary>
        public EntryStatus2Code Sts { get; set; }
        public DateAndDateTimeChoice BookgDt { get; set; }
        public DateAndDateTimeChoice ValDt { get; set; }
        public string AcctSvcrRef { get; set; }
        /// <summary>
        /// Chrgs is one element with a total and repeated Rcrd records, not a repeated list of
        /// charge blocks.
        /// </summary>
        public Charges4 Chrgs { get; set; }
        [XmlElement("NtryDtls")] public EntryDetails3[] NtryDtls { get; set; }
        public string AddtlNtryInf { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class DateAndDateTimeChoice
    {
        [XmlElement(DataType = "date")] public DateTime Dt { get; set; }
        [XmlIgnore] public bool DtSpecified { get; set; }
        public DateTime DtTm { get; set; }
        /// <summary>
        /// DtSpecified is set only when Dt was present; otherwise Item returns DtTm, which is
        /// DateTime.MinValue when neither was given.
        /// </summary>
        [XmlIgnore] public DateTime Item => DtSpecified ? Dt : DtTm;
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class Charges4
    {
        public ActiveOrHistoricCurrencyAndAmount TtlChrgsAndTaxAmt { get; set; }
        /// <summary>
        /// Each Rcrd element becomes one charge record with its own amount.
        /// </summary>
        [XmlElement("Rcrd")] public ChargesRecord2[] Rcrd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class ChargesRecord2
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class EntryDetails3
    {
        /// <summary>
        /// One NtryDtls may list several TxDtls transactions, each becoming one array item.
        /// </summary>
        [XmlElement("TxDtls")] public EntryTransaction4[] TxDtls { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class EntryTransaction4
    {
        public TransactionReferences3 Refs { get; set; }
        /// <summary>
        /// The transaction's own amount, next to AmtDtls with the instructed and transaction amount
        /// blocks.
        /// </summary>
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        public AmountAndCurrencyExchange3 AmtDtls { get; set; }
        public Charges4 Chrgs { get; set; }
        public TransactionParties3 RltdPties { get; set; }
        public RemittanceInformation7 RmtInf { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class TransactionReferences3
    {
        /// <summary>
        /// The bank's reference for this transaction, apart from the entry-level AcctSvcrRef.
        /// </summary>
        public string AcctSvcrRef { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class AmountAndCurrencyExchange3
    {
        public AmountAndCurrencyExchangeDetails3 InstdAmt { get; set; }
        /// <summary>
        /// InstdAmt and TxAmt may each be null when absent.
        /// </summary>
        public AmountAndCurrencyExchangeDetails3 TxAmt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class AmountAndCurrencyExchangeDetails3
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class TransactionParties3
    {
        /// <summary>
        /// Each party and account is optional and stays null when its element is absent.
        /// </summary>
        public PartyIdentification43 Dbtr { get; set; }
        public CashAccount24 DbtrAcct { get; set; }
        public PartyIdentification43 UltmtDbtr { get; set; }
        public PartyIdentification43 Cdtr { get; set; }
        public CashAccount24 CdtrAcct { get; set; }
        public PartyIdentification43 UltmtCdtr { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class PartyIdentification43
    {
        /// <summary>
        /// Only the name is read from a party.
        /// </summary>
        public string Nm { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class RemittanceInformation7
    {
        /// <summary>
        /// Ustrd lines repeat and are kept in order; Strd blocks carry structured references.
        /// </summary>
        [XmlElement("Ustrd")] public string[] Ustrd { get; set; }
        [XmlElement("Strd")] public StructuredRemittanceInformation9[] Strd { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class StructuredRemittanceInformation9
    {
        public CreditorReferenceInformation2 CdtrRefInf { get; set; }
        /// <summary>
        /// Additional remittance lines repeat and are kept in document order.
        /// </summary>
        [XmlElement("AddtlRmtInf")] public string[] AddtlRmtInf { get; set; }
    }
    [Serializable, XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.053.001.04")]
    public class CreditorReferenceInformation2
    {
        /// <summary>
        /// Creditor reference from a structured remittance block, kept as text.
        /// </summary>
        public string Ref { get; set; }
    }
}
