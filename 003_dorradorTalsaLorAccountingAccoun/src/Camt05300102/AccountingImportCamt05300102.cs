/*
 * Plain data classes that XmlSerializer maps to and from nested XML elements describing a payment
 * entry: its dates, its remittance details, the parties and financial-institution agents involved,
 * account identifiers and reference strings. Each public property maps to a child element of the
 * same name unless an XmlElementAttribute renames it, and a reference-typed property left null is
 * not written at all. Dates and enums are value types that cannot be null, so each is paired with
 * a bool XxxSpecified property that the serializer reads before writing and sets when reading.
 * Properties typed object hold one of two allowed element types, and the serializer picks the
 * element name from the runtime type of the stored value. The classes contain nothing but
 * field-backed accessors, so linking one inside another only builds the object graph the
 * serializer walks.
 */
namespace dorrador.TalsaLor.Accounting.AccountingImport.Camt05300102 {
    /// <remarks/>
    public class TransactionDates2 {
        /// <summary>
        /// Each DateTime field is followed by its bool presence flag; an unset date holds
        /// DateTime.MinValue, and that is also what a reader gets when the element was absent, so
        /// callers should test the matching Specified flag rather than compare the date.
        /// </summary>
        private System.DateTime accptncDtTmField;
        private bool accptncDtTmFieldSpecified;
        private System.DateTime tradActvtyCtrctlSttlmDtField;
        private bool tradActvtyCtrctlSttlmDtFieldSpecified;
        private System.DateTime tradDtField;
        private bool tradDtFieldSpecified;
        private System.DateTime intrBkSttlmDtField;
        private bool intrBkSttlmDtFieldSpecified;
        private System.DateTime startDtField;
        private bool startDtFieldSpecified;
        private System.DateTime endDtField;
        private bool endDtFieldSpecified;
        private System.DateTime txDtTmField;
        private bool txDtTmFieldSpecified;
        /// <summary>
        /// Proprietary dates, written as one Prtry element per array entry with no wrapping
        /// element; a null array writes nothing.
        /// </summary>
        private ProprietaryDate2[] prtryField;

        /// <remarks/>
        public System.DateTime AccptncDtTm
        {
            // No DataType is given here, so the value is written as a full xs:dateTime and its
            // time of day survives a round trip, unlike the date-only members below.
            get => accptncDtTmField;
            set => accptncDtTmField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool AccptncDtTmSpecified
        {
            // XmlIgnore keeps the flag itself out of the XML; XmlSerializer pairs it with
            // AccptncDtTm by the Specified suffix, writes AccptncDtTm only when this is true, and
            // sets it true when that element is read, so setting the date alone without this flag
            // leaves it out of the output.
            get => accptncDtTmFieldSpecified;
            set => accptncDtTmFieldSpecified = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
        public System.DateTime TradActvtyCtrctlSttlmDt
        {
            // DataType "date" writes only the year, month and day, so any time of day set on this
            // value is dropped on output and reads back as midnight.
            get => tradActvtyCtrctlSttlmDtField;
            set => tradActvtyCtrctlSttlmDtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool TradActvtyCtrctlSttlmDtSpecified
        {
            // Must be set true alongside TradActvtyCtrctlSttlmDt, otherwise the date is silently
            // omitted when serializing.
            get => tradActvtyCtrctlSttlmDtFieldSpecified;
            set => tradActvtyCtrctlSttlmDtFieldSpecified = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
        public System.DateTime TradDt
        {
            // Date-only like the settlement date above; a time part is not preserved.
            get => tradDtField;
            set => tradDtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool TradDtSpecified
        {
            // False after construction, so a freshly built object writes no TradDt element even
            // though the date field holds a value.
            get => tradDtFieldSpecified;
            set => tradDtFieldSpecified = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
        public System.DateTime IntrBkSttlmDt
        {
            // Date-only element; the time part is discarded when written.
            get => intrBkSttlmDtField;
            set => intrBkSttlmDtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool IntrBkSttlmDtSpecified
        {
            // Presence flag for IntrBkSttlmDt, read by the serializer before it writes that
            // element.
            get => intrBkSttlmDtFieldSpecified;
            set => intrBkSttlmDtFieldSpecified = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
        public System.DateTime StartDt
        {
            // StartDt and EndDt carry separate flags, so either may appear without the other;
            // nothing here checks that the start precedes the end.
            get => startDtField;
            set => startDtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool StartDtSpecified
        {
            // Set true to emit StartDt; a deserializer sets it true only when the element was
            // present.
            get => startDtFieldSpecified;
            set => startDtFieldSpecified = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
        public System.DateTime EndDt
        {
            // Date-only end of the range; like StartDt it loses any time of day.
            get => endDtField;
            set => endDtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool EndDtSpecified
        {
            // Presence flag for EndDt; false means EndDt holds DateTime.MinValue and should be
            // ignored.
            get => endDtFieldSpecified;
            set => endDtFieldSpecified = value;
        }

        /// <remarks/>
        public System.DateTime TxDtTm
        {
            // Full date-and-time element, like AccptncDtTm, so the time of day is kept.
            get => txDtTmField;
            set => txDtTmField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool TxDtTmSpecified
        {
            // Presence flag for TxDtTm, following the same Specified pairing as the other dates.
            get => txDtTmFieldSpecified;
            set => txDtTmFieldSpecified = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Prtry")]
        public ProprietaryDate2[] Prtry
        {
            // Repeated Prtry elements come straight under the parent with no wrapper; member order
            // here also sets where they appear relative to the dates.
            get => prtryField;
            set => prtryField = value;
        }
    }

    /// <remarks/>
    public class CreditorReferenceType1Choice {
        /// <summary>
        /// Holds either a DocumentType3Code or a string; the serializer writes the enum as Cd and
        /// the string as Prtry, and reading fills the field with whichever of the two arrived.
        /// </summary>
        private object itemField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Cd", typeof(DocumentType3Code))]
        [System.Xml.Serialization.XmlElementAttribute("Prtry", typeof(string))]
        public object Item
        {
            // Because the two allowed types differ, runtime type alone decides the element name;
            // storing any other type makes XmlSerializer throw an InvalidOperationException when
            // writing.
            get => itemField;
            set => itemField = value;
        }
    }

    /// <remarks/>
    public class CreditorReferenceType2 {
        /// <summary>
        /// Pairs the Cd-or-Prtry choice with an optional issuer string; leaving CdOrPrtry null
        /// omits the whole choice element.
        /// </summary>
        private CreditorReferenceType1Choice cdOrPrtryField;
        private string issrField;

        /// <remarks/>
        public CreditorReferenceType1Choice CdOrPrtry
        {
            get => cdOrPrtryField;
            set => cdOrPrtryField = value;
        }

        /// <remarks/>
        public string Issr
        {
            get => issrField;
            set => issrField = value;
        }
    }

    /// <remarks/>
    public class CreditorReferenceInformation2 {
        /// <summary>
        /// The type block and the reference text are independent, so a reference can be written
        /// with no type information.
        /// </summary>
        private CreditorReferenceType2 tpField;
        private string refField;

        /// <remarks/>
        public CreditorReferenceType2 Tp
        {
            get => tpField;
            set => tpField = value;
        }

        /// <remarks/>
        public string Ref
        {
            get => refField;
            set => refField = value;
        }
    }

    /// <remarks/>
    public class DocumentAdjustment1 {
        /// <summary>
        /// The amount is a reference type and needs no presence flag: null simply omits the Amt
        /// element.
        /// </summary>
        private ActiveOrHistoricCurrencyAndAmount amtField;
        /// <summary>
        /// An enum defaults to its zero value, which would look like a real indicator, so the
        /// paired bool decides whether CdtDbtInd is written.
        /// </summary>
        private CreditDebitCode cdtDbtIndField;
        private bool cdtDbtIndFieldSpecified;
        private string rsnField;
        private string addtlInfField;

        /// <remarks/>
        public ActiveOrHistoricCurrencyAndAmount Amt
        {
            get => amtField;
            set => amtField = value;
        }

        /// <remarks/>
        public CreditDebitCode CdtDbtInd
        {
            get => cdtDbtIndField;
            set => cdtDbtIndField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool CdtDbtIndSpecified
        {
            // Must be set true alongside CdtDbtInd for the indicator to appear in the output.
            get => cdtDbtIndFieldSpecified;
            set => cdtDbtIndFieldSpecified = value;
        }

        /// <remarks/>
        public string Rsn
        {
            get => rsnField;
            set => rsnField = value;
        }

        /// <remarks/>
        public string AddtlInf
        {
            get => addtlInfField;
            set => addtlInfField = value;
        }
    }

    /// <remarks/>
    public class RemittanceAmount1 {
        /// <summary>
        /// Six independent amount slots; the class computes nothing from one to another, so any
        /// consistency among due, discount, credit note, tax, adjustment and remitted amounts rests
        /// on whoever fills them.
        /// </summary>
        private ActiveOrHistoricCurrencyAndAmount duePyblAmtField;
        private ActiveOrHistoricCurrencyAndAmount dscntApldAmtField;
        private ActiveOrHistoricCurrencyAndAmount cdtNoteAmtField;
        private ActiveOrHistoricCurrencyAndAmount taxAmtField;
        /// <summary>
        /// Each adjustment becomes its own AdjstmntAmtAndRsn element inline between TaxAmt and
        /// RmtdAmt, with no wrapper element.
        /// </summary>
        private DocumentAdjustment1[] adjstmntAmtAndRsnField;
        private ActiveOrHistoricCurrencyAndAmount rmtdAmtField;

        /// <remarks/>
        public ActiveOrHistoricCurrencyAndAmount DuePyblAmt
        {
            get => duePyblAmtField;
            set => duePyblAmtField = value;
        }

        /// <remarks/>
        public ActiveOrHistoricCurrencyAndAmount DscntApldAmt
        {
            get => dscntApldAmtField;
            set => dscntApldAmtField = value;
        }

        /// <remarks/>
        public ActiveOrHistoricCurrencyAndAmount CdtNoteAmt
        {
            get => cdtNoteAmtField;
            set => cdtNoteAmtField = value;
        }

        /// <remarks/>
        public ActiveOrHistoricCurrencyAndAmount TaxAmt
        {
            get => taxAmtField;
            set => taxAmtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AdjstmntAmtAndRsn")]
        public DocumentAdjustment1[] AdjstmntAmtAndRsn
        {
            get => adjstmntAmtAndRsnField;
            set => adjstmntAmtAndRsnField = value;
        }

        /// <remarks/>
        public ActiveOrHistoricCurrencyAndAmount RmtdAmt
        {
            get => rmtdAmtField;
            set => rmtdAmtField = value;
        }
    }

    /// <remarks/>
    public class ReferredDocumentType1Choice {
        /// <summary>
        /// Same choice pattern as the creditor reference type, but the code side is
        /// DocumentType5Code; the enum becomes Cd and a string becomes Prtry.
        /// </summary>
        private object itemField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Cd", typeof(DocumentType5Code))]
        [System.Xml.Serialization.XmlElementAttribute("Prtry", typeof(string))]
        public object Item
        {
            get => itemField;
            set => itemField = value;
        }
    }

    /// <remarks/>
    public class ReferredDocumentType2 {
        /// <summary>
        /// Wraps the document-type choice with an optional issuer; both are omitted when null.
        /// </summary>
        private ReferredDocumentType1Choice cdOrPrtryField;
        private string issrField;

        /// <remarks/>
        public ReferredDocumentType1Choice CdOrPrtry
        {
            get => cdOrPrtryField;
            set => cdOrPrtryField = value;
        }

        /// <remarks/>
        public string Issr
        {
            get => issrField;
            set => issrField = value;
        }
    }

    /// <remarks/>
    public class ReferredDocumentInformation3 {
        /// <summary>
        /// Identifies one referred document by type, number and an optional related date.
        /// </summary>
        private ReferredDocumentType2 tpField;
        private string nbField;
        private System.DateTime rltdDtField;
        private bool rltdDtFieldSpecified;

        /// <remarks/>
        public ReferredDocumentType2 Tp
        {
            get => tpField;
            set => tpField = value;
        }

        /// <remarks/>
        public string Nb
        {
            get => nbField;
            set => nbField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="date")]
        public System.DateTime RltdDt
        {
            get => rltdDtField;
            set => rltdDtField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool RltdDtSpecified
        {
            get => rltdDtFieldSpecified;
            set => rltdDtFieldSpecified = value;
        }
    }

    /// <remarks/>
    public class StructuredRemittanceInformation7 {
        /// <summary>
        /// Groups structured remittance details; the two arrays are flattened into repeated
        /// RfrdDocInf and AddtlRmtInf elements.
        /// </summary>
        private ReferredDocumentInformation3[] rfrdDocInfField;
        private RemittanceAmount1 rfrdDocAmtField;
        private CreditorReferenceInformation2 cdtrRefInfField;
        /// <summary>
        /// Invcr and Invcee share one type; XmlSerializer keeps no object references, so assigning
        /// the same instance to both writes it out twice and reading back yields two separate
        /// objects.
        /// </summary>
        private PartyIdentification32 invcrField;
        private PartyIdentification32 invceeField;
        private string[] addtlRmtInfField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("RfrdDocInf")]
        public ReferredDocumentInformation3[] RfrdDocInf
        {
            get => rfrdDocInfField;
            set => rfrdDocInfField = value;
        }

        /// <remarks/>
        public RemittanceAmount1 RfrdDocAmt
        {
            get => rfrdDocAmtField;
            set => rfrdDocAmtField = value;
        }

        /// <remarks/>
        public CreditorReferenceInformation2 CdtrRefInf
        {
            get => cdtrRefInfField;
            set => cdtrRefInfField = value;
        }

        /// <remarks/>
        public PartyIdentification32 Invcr
        {
            get => invcrField;
            set => invcrField = value;
        }

        /// <remarks/>
        public PartyIdentification32 Invcee
        {
            get => invceeField;
            set => invceeField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("AddtlRmtInf")]
        public string[] AddtlRmtInf
        {
            get => addtlRmtInfField;
            set => addtlRmtInfField = value;
        }
    }

    /// <remarks/>
    public class RemittanceInformation5 {
        /// <summary>
        /// Unstructured lines and structured blocks can both be filled at once; each array entry
        /// becomes one Ustrd or Strd element, and all Ustrd elements are written before the Strd
        /// ones, following member order.
        /// </summary>
        private string[] ustrdField;
        private StructuredRemittanceInformation7[] strdField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Ustrd")]
        public string[] Ustrd
        {
            get => ustrdField;
            set => ustrdField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Strd")]
        public StructuredRemittanceInformation7[] Strd
        {
            get => strdField;
            set => strdField = value;
        }
    }

    /// <remarks/>
    public class NameAndAddress10 {
        /// <summary>
        /// A name with an optional postal address, used here for the remittance location's postal
        /// target.
        /// </summary>
        private string nmField;
        private PostalAddress6 adrField;

        /// <remarks/>
        public string Nm
        {
            get => nmField;
            set => nmField = value;
        }

        /// <remarks/>
        public PostalAddress6 Adr
        {
            get => adrField;
            set => adrField = value;
        }
    }

    /// <remarks/>
    public class RemittanceLocation2 {
        /// <summary>
        /// Describes where remittance details are sent: an identifier, an optional delivery method
        /// enum, and electronic and postal targets that are each optional and may coexist.
        /// </summary>
        private string rmtIdField;
        private RemittanceLocationMethod2Code rmtLctnMtdField;
        /// <summary>
        /// Flag for the enum method; without it set true the method element is not written.
        /// </summary>
        private bool rmtLctnMtdFieldSpecified;
        private string rmtLctnElctrncAdrField;
        private NameAndAddress10 rmtLctnPstlAdrField;

        /// <remarks/>
        public string RmtId
        {
            get => rmtIdField;
            set => rmtIdField = value;
        }

        /// <remarks/>
        public RemittanceLocationMethod2Code RmtLctnMtd
        {
            get => rmtLctnMtdField;
            set => rmtLctnMtdField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool RmtLctnMtdSpecified
        {
            get => rmtLctnMtdFieldSpecified;
            set => rmtLctnMtdFieldSpecified = value;
        }

        /// <remarks/>
        public string RmtLctnElctrncAdr
        {
            get => rmtLctnElctrncAdrField;
            set => rmtLctnElctrncAdrField = value;
        }

        /// <remarks/>
        public NameAndAddress10 RmtLctnPstlAdr
        {
            get => rmtLctnPstlAdrField;
            set => rmtLctnPstlAdrField = value;
        }
    }

    /// <remarks/>
    public class ProprietaryAgent2 {
        /// <summary>
        /// Free-text type label attached to an agent; the label is not tied to any enum.
        /// </summary>
        private string tpField;
        private BranchAndFinancialInstitutionIdentification4 agtField;

        /// <remarks/>
        public string Tp
        {
            get => tpField;
            set => tpField = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 Agt
        {
            get => agtField;
            set => agtField = value;
        }
    }

    /// <remarks/>
    public class FinancialInstitutionIdentification7 {
        /// <summary>
        /// Offers several optional ways to identify an institution, such as BIC, clearing member,
        /// name, address or a generic identifier; none is required, and BIC is held as a plain
        /// string with no format check.
        /// </summary>
        private string bICField;
        private ClearingSystemMemberIdentification2 clrSysMmbIdField;
        private string nmField;
        private PostalAddress6 pstlAdrField;
        private GenericFinancialIdentification1 othrField;

        /// <remarks/>
        public string BIC
        {
            get => bICField;
            set => bICField = value;
        }

        /// <remarks/>
        public ClearingSystemMemberIdentification2 ClrSysMmbId
        {
            get => clrSysMmbIdField;
            set => clrSysMmbIdField = value;
        }

        /// <remarks/>
        public string Nm
        {
            get => nmField;
            set => nmField = value;
        }

        /// <remarks/>
        public PostalAddress6 PstlAdr
        {
            get => pstlAdrField;
            set => pstlAdrField = value;
        }

        /// <remarks/>
        public GenericFinancialIdentification1 Othr
        {
            get => othrField;
            set => othrField = value;
        }
    }

    /// <remarks/>
    public class ClearingSystemMemberIdentification2 {
        /// <summary>
        /// A member identifier together with the clearing system it belongs to, each optional.
        /// </summary>
        private ClearingSystemIdentification2Choice clrSysIdField;
        private string mmbIdField;

        /// <remarks/>
        public ClearingSystemIdentification2Choice ClrSysId
        {
            get => clrSysIdField;
            set => clrSysIdField = value;
        }

        /// <remarks/>
        public string MmbId
        {
            get => mmbIdField;
            set => mmbIdField = value;
        }
    }

    /// <remarks/>
    public class GenericFinancialIdentification1 {
        /// <summary>
        /// Generic identifier with optional scheme name and issuer, used when BIC or clearing data
        /// do not apply.
        /// </summary>
        private string idField;
        private FinancialIdentificationSchemeName1Choice schmeNmField;
        private string issrField;

        /// <remarks/>
        public string Id
        {
            get => idField;
            set => idField = value;
        }

        /// <remarks/>
        public FinancialIdentificationSchemeName1Choice SchmeNm
        {
            get => schmeNmField;
            set => schmeNmField = value;
        }

        /// <remarks/>
        public string Issr
        {
            get => issrField;
            set => issrField = value;
        }
    }

    /// <remarks/>
    public class BranchData2 {
        /// <summary>
        /// Branch details of an institution: optional identifier, name and postal address.
        /// </summary>
        private string idField;
        private string nmField;
        private PostalAddress6 pstlAdrField;

        /// <remarks/>
        public string Id
        {
            get => idField;
            set => idField = value;
        }

        /// <remarks/>
        public string Nm
        {
            get => nmField;
            set => nmField = value;
        }

        /// <remarks/>
        public PostalAddress6 PstlAdr
        {
            get => pstlAdrField;
            set => pstlAdrField = value;
        }
    }

    /// <remarks/>
    public class TransactionAgents2 {
        /// <summary>
        /// Nine single-agent slots of the same type plus a Prtry array for additional agents; every
        /// slot is optional and each is written as its own named element only when non-null.
        /// </summary>
        private BranchAndFinancialInstitutionIdentification4 dbtrAgtField;
        private BranchAndFinancialInstitutionIdentification4 cdtrAgtField;
        private BranchAndFinancialInstitutionIdentification4 intrmyAgt1Field;
        private BranchAndFinancialInstitutionIdentification4 intrmyAgt2Field;
        private BranchAndFinancialInstitutionIdentification4 intrmyAgt3Field;
        private BranchAndFinancialInstitutionIdentification4 rcvgAgtField;
        private BranchAndFinancialInstitutionIdentification4 dlvrgAgtField;
        private BranchAndFinancialInstitutionIdentification4 issgAgtField;
        private BranchAndFinancialInstitutionIdentification4 sttlmPlcField;
        /// <summary>
        /// Extra agents flattened into repeated Prtry elements after the named slots.
        /// </summary>
        private ProprietaryAgent2[] prtryField;

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 DbtrAgt
        {
            get => dbtrAgtField;
            set => dbtrAgtField = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 CdtrAgt
        {
            get => cdtrAgtField;
            set => cdtrAgtField = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 IntrmyAgt1
        {
            get => intrmyAgt1Field;
            set => intrmyAgt1Field = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 IntrmyAgt2
        {
            get => intrmyAgt2Field;
            set => intrmyAgt2Field = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 IntrmyAgt3
        {
            get => intrmyAgt3Field;
            set => intrmyAgt3Field = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 RcvgAgt
        {
            get => rcvgAgtField;
            set => rcvgAgtField = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 DlvrgAgt
        {
            get => dlvrgAgtField;
            set => dlvrgAgtField = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 IssgAgt
        {
            get => issgAgtField;
            set => issgAgtField = value;
        }

        /// <remarks/>
        public BranchAndFinancialInstitutionIdentification4 SttlmPlc
        {
            get => sttlmPlcField;
            set => sttlmPlcField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Prtry")]
        public ProprietaryAgent2[] Prtry
        {
            get => prtryField;
            set => prtryField = value;
        }
    }

    /// <remarks/>
    public class ProprietaryParty2 {
        /// <summary>
        /// Pairs a free-text type label with a party, for parties outside the named roles.
        /// </summary>
        private string tpField;
        private PartyIdentification32 ptyField;

        /// <remarks/>
        public string Tp
        {
            get => tpField;
            set => tpField = value;
        }

        /// <remarks/>
        public PartyIdentification32 Pty
        {
            get => ptyField;
            set => ptyField = value;
        }
    }

    /// <remarks/>
    public class TransactionParty2 {
        /// <summary>
        /// Named party roles, each optional; debtor and creditor also carry a separate account
        /// slot, so an account can be present without the party and vice versa.
        /// </summary>
        private PartyIdentification32 initgPtyField;
        private PartyIdentification32 dbtrField;
        private CashAccount16 dbtrAcctField;
        private PartyIdentification32 ultmtDbtrField;
        private PartyIdentification32 cdtrField;
        private CashAccount16 cdtrAcctField;
        private PartyIdentification32 ultmtCdtrField;
        private PartyIdentification32 tradgPtyField;
        /// <summary>
        /// Additional parties written as repeated Prtry elements after the named roles.
        /// </summary>
        private ProprietaryParty2[] prtryField;

        /// <remarks/>
        public PartyIdentification32 InitgPty
        {
            get => initgPtyField;
            set => initgPtyField = value;
        }

        /// <remarks/>
        public PartyIdentification32 Dbtr
        {
            get => dbtrField;
            set => dbtrField = value;
        }

        /// <remarks/>
        public CashAccount16 DbtrAcct
        {
            get => dbtrAcctField;
            set => dbtrAcctField = value;
        }

        /// <remarks/>
        public PartyIdentification32 UltmtDbtr
        {
            get => ultmtDbtrField;
            set => ultmtDbtrField = value;
        }

        /// <remarks/>
        public PartyIdentification32 Cdtr
        {
            get => cdtrField;
            set => cdtrField = value;
        }

        /// <remarks/>
        public CashAccount16 CdtrAcct
        {
            get => cdtrAcctField;
            set => cdtrAcctField = value;
        }

        /// <remarks/>
        public PartyIdentification32 UltmtCdtr
        {
            get => ultmtCdtrField;
            set => ultmtCdtrField = value;
        }

        /// <remarks/>
        public PartyIdentification32 TradgPty
        {
            get => tradgPtyField;
            set => tradgPtyField = value;
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Prtry")]
        public ProprietaryParty2[] Prtry
        {
            get => prtryField;
            set => prtryField = value;
        }
    }

    /// <remarks/>
    public class AccountIdentification4Choice {
        /// <summary>
        /// Either a string written as IBAN or a GenericAccountIdentification1 written as Othr;
        /// storing a string yields an IBAN element, and the string is not checked for IBAN format.
        /// </summary>
        private object itemField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("IBAN", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("Othr", typeof(GenericAccountIdentification1))]
        public object Item
        {
            get => itemField;
            set => itemField = value;
        }
    }

    /// <remarks/>
    public class GenericAccountIdentification1 {
        /// <summary>
        /// Generic account identifier used for the Othr branch of the account choice, with optional
        /// scheme name and issuer.
        /// </summary>
        private string idField;
        private AccountSchemeName1Choice schmeNmField;
        private string issrField;

        /// <remarks/>
        public string Id
        {
            get => idField;
            set => idField = value;
        }

        /// <remarks/>
        public AccountSchemeName1Choice SchmeNm
        {
            get => schmeNmField;
            set => schmeNmField = value;
        }

        /// <remarks/>
        public string Issr
        {
            get => issrField;
            set => issrField = value;
        }
    }

    /// <remarks/>
    public class CashAccountType2 {
        /// <summary>
        /// Choice between a CashAccountType4Code written as Cd and a free string written as Prtry;
        /// other types cannot be serialized.
        /// </summary>
        private object itemField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("Cd", typeof(CashAccountType4Code))]
        [System.Xml.Serialization.XmlElementAttribute("Prtry", typeof(string))]
        public object Item
        {
            get => itemField;
            set => itemField = value;
        }
    }

    /// <remarks/>
    public class ProprietaryReference1 {
        /// <summary>
        /// A free-text type and reference value, both optional.
        /// </summary>
        private string tpField;
        private string refField;

        /// <remarks/>
        public string Tp
        {
            get => tpField;
            set => tpField = value;
        }

        /// <remarks/>
        public string Ref
        {
            get => refField;
            set => refField = value;
        }
    }

    /// <remarks/>
    public class TransactionReferences2 {
        /// <summary>
        /// Ten independent optional references; each string is written as its own element only when
        /// non-null, and the class does not check that any of them is present or unique.
        /// </summary>
        private string msgIdField;
        private string acctSvcrRefField;
        private string pmtInfIdField;
        private string instrIdField;
        private string endToEndIdField;
        private string txIdField;
        private string mndtIdField;
        private string chqNbField;
        private string clrSysRefField;
        private ProprietaryReference1 prtryField;

        /// <remarks/>
        public string MsgId
        {
            get => msgIdField;
            set => msgIdField = value;
        }

        /// <remarks/>
        public string AcctSvcrRef
        {
            get => acctSvcrRefField;
            set => acctSvcrRefField = value;
        }

        /// <remarks/>
        public string PmtInfId
        {
            get => pmtInfIdField;
            set => pmtInfIdField = value;
        }

        /// <remarks/>
        public string InstrId
        {
            get => instrIdField;
            set => instrIdField = value;
        }

        /// <remarks/>
        public string EndToEndId
        {
            get => endToEndIdField;
            set => endToEndIdField = value;
        }

        /// <remarks/>
        public string TxId
        {
            get => txIdField;
            set => txIdField = value;
        }

        /// <remarks/>
        public string MndtId
        {
            get => mndtIdField;
            set => mndtIdField = value;
        }

        /// <remarks/>
        public string ChqNb
        {
            get => chqNbField;
            set => chqNbField = value;
        }

        /// <remarks/>
        public string ClrSysRef
        {
            get => clrSysRefField;
            set => clrSysRefField = value;
        }

        /// <remarks/>
        public ProprietaryReference1 Prtry
        {
            // Unlike the Prtry members of the agent, party and date classes, this is a single
            // object, so at most one proprietary reference can be carried.
            get => prtryField;
            set => prtryField = value;
        }
    }
}
