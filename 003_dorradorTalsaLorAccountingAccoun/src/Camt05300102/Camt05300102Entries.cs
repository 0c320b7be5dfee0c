// camt.053.001.02 schema types (ISO 20022) beside AccountingImportCamt05300102.cs, without namespace like it (the reader passes the document namespace): the elements the import reads.
using System;
using System.Xml.Serialization;

namespace dorrador.TalsaLor.Accounting.AccountingImport.Camt05300102
{
    /// <summary>
    /// XmlSerializer maps each property to a child element of the same name, so BkToCstmrStmt is
    /// read from the element of that name.
    /// </summary>
    [Serializable]
    public class Document
    {
        public BankToCustomerStatementV02 BkToCstmrStmt { get; set; }
    }
    [Serializable]
    public class BankToCustomerStatementV02
    {
        public GroupHeader42 GrpHdr { get; set; }
        /// <summary>
        /// With XmlElement the repeated Stmt elements fill the array directly, with no wrapping
        /// list element.
        /// </summary>
        [XmlElement("Stmt")] public AccountStatement2[] Stmt { get; set; }
    }
    [Serializable]
    public class GroupHeader42
    {
        public string MsgId { get; set; }
        /// <summary>
        /// Kept as raw text, so an odd timestamp cannot break deserialization; the reader must
        /// convert it.
        /// </summary>
        public string CreDtTm { get; set; }
    }
    [Serializable]
    public class AccountStatement2
    {
        public string Id { get; set; }
        public decimal ElctrncSeqNb { get; set; }
        /// <summary>
        /// XmlSerializer sets this flag only when ElctrncSeqNb appeared; when false the number
        /// stays 0, so test the flag first.
        /// </summary>
        [XmlIgnore] public bool ElctrncSeqNbSpecified { get; set; }
        public decimal LglSeqNb { get; set; }
        /// <summary>
        /// Same presence flag for LglSeqNb.
        /// </summary>
        [XmlIgnore] public bool LglSeqNbSpecified { get; set; }
        public string CreDtTm { get; set; }
        public CashAccount20 Acct { get; set; }
        [XmlElement("Bal")] public CashBalance3[] Bal { get; set; }
        [XmlElement("Ntry")] public ReportEntry2[] Ntry { get; set; }
    }
    [Serializable]
    public class CashAccount20
    {
        public AccountIdentification4Choice Id { get; set; }
    }
    [Serializable]
    public class CashAccount16
    {
        public AccountIdentification4Choice Id { get; set; }
    }
    [Serializable]
    public class CashBalance3
    {
        public BalanceType12 Tp { get; set; }
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        /// <summary>
        /// The direction, CRDT or DBIT, is held here and not in the sign of Amt.
        /// </summary>
        public CreditDebitCode CdtDbtInd { get; set; }
    }
    [Serializable]
    public class BalanceType12
    {
        public BalanceType5Choice CdOrPrtry { get; set; }
    }
    [Serializable]
    public class BalanceType5Choice
    {
        /// <summary>
        /// A choice: Item receives a BalanceType12Code for Cd and a string for Prtry, so callers
        /// must test its runtime type.
        /// </summary>
        [XmlElement("Cd", typeof(BalanceType12Code)), XmlElement("Prtry", typeof(string))] public object Item { get; set; }
    }
    /// <summary>
    /// Member names must match the XML codes exactly; an unlisted code makes XmlSerializer throw.
    /// </summary>
    public enum BalanceType12Code { XPCD, OPAV, ITAV, CLAV, FWAV, CLBD, ITBD, OPBD, PRCD, INFO }
    [Serializable]
    public class ActiveOrHistoricCurrencyAndAmount
    {
        [XmlAttribute] public string Ccy { get; set; }
        /// <summary>
        /// Ccy comes from the attribute and Value from the element text: &lt;Amt
        /// Ccy="EUR"&gt;12.50&lt;/Amt&gt; yields Ccy EUR and Value 12.50.
        /// </summary>
        [XmlText] public decimal Value { get; set; }
    }
    public enum CreditDebitCode { CRDT, DBIT }
    public enum EntryStatus2Code { BOOK, PDNG, INFO }
    [Serializable]
    public class ReportEntry2
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
        public CreditDebitCode CdtDbtInd { get; set; }
        /// <summary>
        /// A non-nullable enum: when Sts is missing it keeps its first member, BOOK, just as a
        /// missing CdtDbtInd reads as CRDT.
        /// </summary>
        public EntryStatus2Code Sts { get; set; }
        public DateAndDateTimeChoice BookgDt { get; set; }
        public DateAndDateTimeChoice ValDt { get; set; }
        public string AcctSvcrRef { get; set; }
        /// <summary>
        /// Charge blocks may repeat directly under the entry; each becomes one array item.
        /// </summary>
        [XmlElement("Chrgs")] public ChargesInformation6[] Chrgs { get; set; }
        [XmlElement("NtryDtls")] public EntryDetails1[] NtryDtls { get; set; }
        public string AddtlNtryInf { get; set; }
    }
    [Serializable]
    public class DateAndDateTimeChoice
    {
        [XmlElement(DataType = "date")] public DateTime Dt { get; set; }
        [XmlIgnore] public bool DtSpecified { get; set; }
        public DateTime DtTm { get; set; }
        /// <summary>
        /// Dt is read as xs:date and sets DtSpecified; otherwise Item falls back to DtTm, which
        /// stays DateTime.MinValue when neither element was given.
        /// </summary>
        [XmlIgnore] public DateTime Item => DtSpecified ? Dt : DtTm;
    }
    [Serializable]
    public class ChargesInformation6
    {
        public ActiveOrHistoricCurrencyAndAmount TtlChrgsAndTaxAmt { get; set; }
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
    }
    [Serializable]
    public class EntryDetails1
    {
        /// <summary>
        /// Each TxDtls element under one NtryDtls becomes an array item, so one entry can hold
        /// several transactions.
        /// </summary>
        [XmlElement("TxDtls")] public EntryTransaction2[] TxDtls { get; set; }
    }
    [Serializable]
    public class EntryTransaction2
    {
        public TransactionReferences2 Refs { get; set; }
        public AmountAndCurrencyExchange3 AmtDtls { get; set; }
        [XmlElement("Chrgs")] public ChargesInformation6[] Chrgs { get; set; }
        public TransactionParty2 RltdPties { get; set; }
        public RemittanceInformation5 RmtInf { get; set; }
    }
    [Serializable]
    public class AmountAndCurrencyExchange3
    {
        /// <summary>
        /// InstdAmt and TxAmt are separate amount blocks; either may be null when its element is
        /// absent.
        /// </summary>
        public AmountAndCurrencyExchangeDetails3 InstdAmt { get; set; }
        public AmountAndCurrencyExchangeDetails3 TxAmt { get; set; }
    }
    [Serializable]
    public class AmountAndCurrencyExchangeDetails3
    {
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }
    }
    [Serializable]
    public class PartyIdentification32
    {
        public string Nm { get; set; }
        public PostalAddress6 PstlAdr { get; set; }
    }
    [Serializable]
    public class PostalAddress6
    {
        public string StrtNm { get; set; }
        public string BldgNb { get; set; }
        public string PstCd { get; set; }
        public string TwnNm { get; set; }
        public string Ctry { get; set; }
        /// <summary>
        /// Each AdrLine element becomes one string, in document order.
        /// </summary>
        [XmlElement("AdrLine")] public string[] AdrLine { get; set; }
    }
    [Serializable]
    public class BranchAndFinancialInstitutionIdentification4
    {
        public FinancialInstitutionIdentification7 FinInstnId { get; set; }
    }
    [Serializable]
    public class ClearingSystemIdentification2Choice
    {
        /// <summary>
        /// Cd and Prtry are plain strings; both can be null and nothing enforces that only one is
        /// set.
        /// </summary>
        public string Cd { get; set; }
        public string Prtry { get; set; }
    }
    [Serializable]
    public class FinancialIdentificationSchemeName1Choice
    {
        public string Cd { get; set; }
        public string Prtry { get; set; }
    }
    [Serializable]
    public class AccountSchemeName1Choice
    {
        public string Cd { get; set; }
        public string Prtry { get; set; }
    }
    [Serializable]
    public class ProprietaryDate2
    {
        public string Tp { get; set; }
        /// <summary>
        /// Dt here reuses the same date-or-date-time choice as the entry dates.
        /// </summary>
        public DateAndDateTimeChoice Dt { get; set; }
    }
    /// <summary>
    /// These code lists deserialize by exact member name, like the other enums.
    /// </summary>
    public enum DocumentType3Code { RADM, RPIN, FXDR, DISP, PUOR, SCOR }
    public enum DocumentType5Code { MSIN, CNFA, DNFA, CINV, CREN, DEBN, HIRI, SBIN, CMCN, SOAC, DISP, BOLD, VCHR, AROI, TSUT }
    public enum CashAccountType4Code { CASH, CHAR, COMM, TAXE, CISH, TRAS, SACC, CACC, SVGS, ONDP, MGLD, NREX, MOMA, LOAN, SLRY, ODFT }
    public enum RemittanceLocationMethod2Code { FAXI, EDIC, URID, EMAL, POST, SMSM }
}
