#pragma warning disable 1591

namespace dorrador.TalsaLor.Accounting.AccountingImport.Camt05300108
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	[System.Xml.Serialization.XmlRootAttribute("Document", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08", IsNullable=false)]
	public class Document {
		
		private BankToCustomerStatementV08 bkToCstmrStmtField;
		
		public BankToCustomerStatementV08 BkToCstmrStmt {
			get {
				return this.bkToCstmrStmtField;
			}
			set {
				this.bkToCstmrStmtField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class BankToCustomerStatementV08 {
		
		private GroupHeader81 grpHdrField;
		
		private AccountStatement9[] stmtField;
		
		private SupplementaryData1[] splmtryDataField;
		
		public GroupHeader81 GrpHdr {
			get {
				return this.grpHdrField;
			}
			set {
				this.grpHdrField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute("Stmt")]
		public AccountStatement9[] Stmt {
			get {
				return this.stmtField;
			}
			set {
				this.stmtField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute("SplmtryData")]
		public SupplementaryData1[] SplmtryData {
			get {
				return this.splmtryDataField;
			}
			set {
				this.splmtryDataField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class GroupHeader81 {
		
		private string msgIdField;
		
		private System.DateTime creDtTmField;
		
		private PartyIdentification135 msgRcptField;
		
		private Pagination1 msgPgntnField;
		
		private OriginalBusinessQuery1 orgnlBizQryField;
		
		private string addtlInfField;
		
		public string MsgId {
			get {
				return this.msgIdField;
			}
			set {
				this.msgIdField = value;
			}
		}
		
		public System.DateTime CreDtTm {
			get {
				return this.creDtTmField;
			}
			set {
				this.creDtTmField = value;
			}
		}
		
		public PartyIdentification135 MsgRcpt {
			get {
				return this.msgRcptField;
			}
			set {
				this.msgRcptField = value;
			}
		}
		
		public Pagination1 MsgPgntn {
			get {
				return this.msgPgntnField;
			}
			set {
				this.msgPgntnField = value;
			}
		}
		
		public OriginalBusinessQuery1 OrgnlBizQry {
			get {
				return this.orgnlBizQryField;
			}
			set {
				this.orgnlBizQryField = value;
			}
		}
		
		public string AddtlInf {
			get {
				return this.addtlInfField;
			}
			set {
				this.addtlInfField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class PartyIdentification135 {
		
		private string nmField;
		
		private PostalAddress24 pstlAdrField;
		
		private Party38Choice idField;
		
		private string ctryOfResField;
		
		private Contact4 ctctDtlsField;
		
		public string Nm {
			get {
				return this.nmField;
			}
			set {
				this.nmField = value;
			}
		}
		
		public PostalAddress24 PstlAdr {
			get {
				return this.pstlAdrField;
			}
			set {
				this.pstlAdrField = value;
			}
		}
		
		public Party38Choice Id {
			get {
				return this.idField;
			}
			set {
				this.idField = value;
			}
		}
		
		public string CtryOfRes {
			get {
				return this.ctryOfResField;
			}
			set {
				this.ctryOfResField = value;
			}
		}
		
		public Contact4 CtctDtls {
			get {
				return this.ctctDtlsField;
			}
			set {
				this.ctctDtlsField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class PostalAddress24 {
		
		private AddressType3Choice adrTpField;
		
		private string deptField;
		
		private string subDeptField;
		
		private string strtNmField;
		
		private string bldgNbField;
		
		private string bldgNmField;
		
		private string flrField;
		
		private string pstBxField;
		
		private string roomField;
		
		private string pstCdField;
		
		private string twnNmField;
		
		private string twnLctnNmField;
		
		private string dstrctNmField;
		
		private string ctrySubDvsnField;
		
		private string ctryField;
		
		private string[] adrLineField;
		
		public AddressType3Choice AdrTp {
			get {
				return this.adrTpField;
			}
			set {
				this.adrTpField = value;
			}
		}
		
		public string Dept {
			get {
				return this.deptField;
			}
			set {
				this.deptField = value;
			}
		}
		
		public string SubDept {
			get {
				return this.subDeptField;
			}
			set {
				this.subDeptField = value;
			}
		}
		
		public string StrtNm {
			get {
				return this.strtNmField;
			}
			set {
				this.strtNmField = value;
			}
		}
		
		public string BldgNb {
			get {
				return this.bldgNbField;
			}
			set {
				this.bldgNbField = value;
			}
		}
		
		public string BldgNm {
			get {
				return this.bldgNmField;
			}
			set {
				this.bldgNmField = value;
			}
		}
		
		public string Flr {
			get {
				return this.flrField;
			}
			set {
				this.flrField = value;
			}
		}
		
		public string PstBx {
			get {
				return this.pstBxField;
			}
			set {
				this.pstBxField = value;
			}
		}
		
		public string Room {
			get {
				return this.roomField;
			}
			set {
				this.roomField = value;
			}
		}
		
		public string PstCd {
			get {
				return this.pstCdField;
			}
			set {
				this.pstCdField = value;
			}
		}
		
		public string TwnNm {
			get {
				return this.twnNmField;
			}
			set {
				this.twnNmField = value;
			}
		}
		
		public string TwnLctnNm {
			get {
				return this.twnLctnNmField;
			}
			set {
				this.twnLctnNmField = value;
			}
		}
		
		public string DstrctNm {
			get {
				return this.dstrctNmField;
			}
			set {
				this.dstrctNmField = value;
			}
		}
		
		public string CtrySubDvsn {
			get {
				return this.ctrySubDvsnField;
			}
			set {
				this.ctrySubDvsnField = value;
			}
		}
		
		public string Ctry {
			get {
				return this.ctryField;
			}
			set {
				this.ctryField = value;
			}
		}
		
		[System.Xml.Serialization.XmlElementAttribute("AdrLine")]
		public string[] AdrLine {
			get {
				return this.adrLineField;
			}
			set {
				this.adrLineField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class AddressType3Choice {
		
		private object itemField;
		
		[System.Xml.Serialization.XmlElementAttribute("Cd", typeof(AddressType2Code))]
		[System.Xml.Serialization.XmlElementAttribute("Prtry", typeof(GenericIdentification30))]
		public object Item {
			get {
				return this.itemField;
			}
			set {
				this.itemField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class GenericIdentification30 {
		
		private string idField;
		
		private string issrField;
		
		private string schmeNmField;
		
		public string Id {
			get {
				return this.idField;
			}
			set {
				this.idField = value;
			}
		}
		
		public string Issr {
			get {
				return this.issrField;
			}
			set {
				this.issrField = value;
			}
		}
		
		public string SchmeNm {
			get {
				return this.schmeNmField;
			}
			set {
				this.schmeNmField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class SupplementaryData1 {
		
		private string plcAndNmField;
		
		private System.Xml.XmlElement envlpField;
		
		public string PlcAndNm {
			get {
				return this.plcAndNmField;
			}
			set {
				this.plcAndNmField = value;
			}
		}
		
		public System.Xml.XmlElement Envlp {
			get {
				return this.envlpField;
			}
			set {
				this.envlpField = value;
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.053.001.08")]
	public class Product2 {
		
		private string pdctCdField;
		
		private UnitOfMeasure1Code unitOfMeasrField;
		
		private bool unitOfMeasrFieldSpecified;
		
		private decimal pdctQtyField;
		
		private bool pdctQtyFieldSpecified;
		
		private decimal unitPricField;
		
		private bool unitPricFieldSpecified;
		
		private decimal pdctAmtField;
		
		private bool pdctAmtFieldSpecified;
		
		private string taxTpField;
		
		private string addtlPdctInfField;
		
		public string PdctCd {
			get {
				return this.pdctCdField;
			}
			set {
				this.pdctCdField = value;
			}
		}
		
		public UnitOfMeasure1Code UnitOfMeasr {
			get {
				return this.unitOfMeasrField;
			}
			set {
				this.unitOfMeasrField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool UnitOfMeasrSpecified {
			get {
				return this.unitOfMeasrFieldSpecified;
			}
			set {
				this.unitOfMeasrFieldSpecified = value;
			}
		}
		
		public decimal PdctQty {
			get {
				return this.pdctQtyField;
			}
			set {
				this.pdctQtyField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool PdctQtySpecified {
			get {
				return this.pdctQtyFieldSpecified;
			}
			set {
				this.pdctQtyFieldSpecified = value;
			}
		}
		
		public decimal UnitPric {
			get {
				return this.unitPricField;
			}
			set {
				this.unitPricField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool UnitPricSpecified {
			get {
				return this.unitPricFieldSpecified;
			}
			set {
				this.unitPricFieldSpecified = value;
			}
		}
		
		public decimal PdctAmt {
			get {
				return this.pdctAmtField;
			}
			set {
				this.pdctAmtField = value;
			}
		}
		
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool PdctAmtSpecified {
			get {
				return this.pdctAmtFieldSpecified;
			}
			set {
				this.pdctAmtFieldSpecified = value;
			}
		}
		
		public string TaxTp {
			get {
				return this.taxTpField;
			}
			set {
				this.taxTpField = value;
			}
		}
		
		public string AddtlPdctInf {
			get {
				return this.addtlPdctInfField;
			}
			set {
				this.addtlPdctInfField = value;
			}
		}
	}
}
