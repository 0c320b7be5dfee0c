/*
 * Builds, reads and imports UN/CEFACT Cross Industry Invoice documents, held as one serializable
 * CrossIndustryInvoiceType graph. The sales-order constructor fills that graph in a fixed order.
 * The delivery step creates the trade transaction, the agreement and settlement steps hang their
 * nodes on it, positions add line items and header allowances, and the monetary summation runs
 * last because it totals what the earlier steps wrote. The other constructors deserialize existing
 * XML instead, and bWrite and sGetContent serialize the graph with fixed namespace prefixes. For
 * incoming documents, lookup methods match the parties against supplier and customer tables, and
 * lCreateOrder or lProcessZUGFeRDAccountingImport turn the graph into a purchase order or into
 * staging rows. lGetTradePartyId and lCreateOrder share state through client values such as
 * ZUGFeRD_ReferenceOrderID and ZUGFeRD_PaymentConditions.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2
{
  /// <summary>
  /// Wraps a single CrossIndustryInvoiceType held in mDocument, and every property and method goes
  /// through that field. The parameterless constructor leaves the child nodes null, so most
  /// accessors need a graph built from an order or deserialized from XML before they are used.
  /// </summary>
  public class Document : IDocument
	{

		/// <summary>
		/// Root invoice namespace. It is bound to the "rsm" prefix when serializing.
		/// </summary>
		internal static readonly string sInvoiceNamespace = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
		internal static readonly string sReusableAggregateBusinessInformationEntityNamespace = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
		/// <summary>
		/// The guideline ID depends only on mlSchema. A value of 3 yields the Factur-X extended
		/// identifier, and the default 1 or any other value yields the ZUGFeRD 2.0 extended
		/// identifier. mlSchema only leaves 1 when the order constructor accepts one of the two
		/// schema enum values.
		/// </summary>
		internal string sDocumentContextParameterType
		{
			get
			{
				if (mlSchema == 3)
					return "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended";
				else
					return "urn:cen.eu:en16931:2017#conformant#urn:zugferd.de:2p0:extended";
			}
		}

		/// <summary>
		/// Root of the serialized graph. It is replaced wholesale by the deserializing constructors
		/// and filled step by step by the order constructor.
		/// </summary>
		private CrossIndustryInvoiceType mDocument;
		/// <summary>
		/// Lazily built prefix table, shared by both serialization paths.
		/// </summary>
		private XmlSerializerNamespaces mXmlSerializerNamespaces;
		/// <summary>
		/// Lazy caches for the Get...Ids and Get...Names methods. Each is built on its first call
		/// and never refreshed, so a party ID or name changed afterwards is not seen by later
		/// lookups.
		/// </summary>
		private List<string> mSupplierIds;
		private List<string> mCustomerIds;
		private List<string> mSupplierNames;
		private List<string> mCustomerNames;

		/// <summary>
		/// Bound to the "udt" prefix.
		/// </summary>
		private const string msUnqualifiedDataTypeNamespace = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
		/// <summary>
		/// Bound to the "qdt" prefix.
		/// </summary>
		private const string msQualifiedDataTypeNamespace100 = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

		/// <summary>
		/// Built once on first use. It maps the qdt, rsm, ram, xs and udt prefixes so that
		/// serialized output uses these prefixes instead of serializer-generated ones.
		/// </summary>
		private XmlSerializerNamespaces XmlSerializerNamespaces
		{
			get
			{
				if (this.mXmlSerializerNamespaces == null)
				{
					this.mXmlSerializerNamespaces = new XmlSerializerNamespaces();
					this.mXmlSerializerNamespaces.Add("qdt", msQualifiedDataTypeNamespace100);
					this.mXmlSerializerNamespaces.Add("rsm", sInvoiceNamespace);
					this.mXmlSerializerNamespaces.Add("ram", sReusableAggregateBusinessInformationEntityNamespace);
					this.mXmlSerializerNamespaces.Add("xs", "http://www.w3.org/2001/XMLSchema");
					this.mXmlSerializerNamespaces.Add("udt", msUnqualifiedDataTypeNamespace);
				}

				return this.mXmlSerializerNamespaces;
			}
		}

		/// <summary>
		/// Direct access to the root. The build steps write through this property rather than
		/// through the field.
		/// </summary>
		public CrossIndustryInvoiceType CrossIndustryDocumentType => this.mDocument;

		/// <summary>
		/// Evaluated on every access. It needs SupplyChainTradeTransaction to be set, otherwise the
		/// dereference fails.
		/// </summary>
		private HeaderTradeAgreementType mFirstSupplyChainTradeAgreement => this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement;

		/// <summary>
		/// Same precondition as the agreement shortcut, plus an existing settlement node. The
		/// result may be null when no billing period was written.
		/// </summary>
		private SpecifiedPeriodType mFirstBillingSpecifiedPeriod => this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod;

		/// <summary>
		/// Reads and writes through the dtGetDate and SetDate extensions on the IssueDateTime item.
		/// There are no null checks, so ExchangedDocument and IssueDateTime must exist.
		/// </summary>
		public DateTime InvoiceDate
		{
			get { return this.mDocument.ExchangedDocument.IssueDateTime.Item.dtGetDate(); }
			set { this.mDocument.ExchangedDocument.IssueDateTime.Item.SetDate(value); }
		}

		public DateTime DespatchDate
		{
			// No null checks: the despatch advice reference and its formatted date must both
			// exist, for reading and for writing.
			get { return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DespatchAdviceReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate(); }
			set { this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DespatchAdviceReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
		}

		/// <summary>
		/// Prefers the delivery-note date and falls back to the actual delivery event. It returns
		/// DateTime.MinValue when neither is present, which callers treat as "no delivery date".
		/// </summary>
		public DateTime DeliveryDate
		{
			get
			{
				// MinValue is the sentinel tested below to decide whether the fallback is needed.
				DateTime dtDelivery = DateTime.MinValue;
				if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument != null
						&& this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime != null)
				{
					// The delivery-note reference and its formatted date were checked just above.
					// The date string itself can still be null, and in that case the sentinel
					// stays.
					if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString != null)
						dtDelivery = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
				}

				// Reached when there is no delivery-note date at all, or when dtGetDate returned
				// MinValue for it.
				if (dtDelivery == DateTime.MinValue)
				{
					if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent != null
							&& this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
					{
						// The item is checked separately from the event and its
						// OccurrenceDateTime, because the event can exist without a usable date
						// item.
						if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.Item != null)
							dtDelivery = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.Item.dtGetDate();
					}
				}

				// Either date source may supply the value. With both present, the delivery note
				// wins.
				return dtDelivery;
			}
			// Writes only the delivery-note path, not the delivery event, and requires the whole
			// chain of nodes to exist already.
			set { this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
		}

		/// <summary>
		/// Returns MinValue when no buyer order reference or no formatted date is present.
		/// lCreateOrder and the accounting import then substitute the invoice date.
		/// </summary>
		public DateTime BuyerOrderDate
		{
			get
			{
				// The DateTimeString below is not null-checked, so a formatted date without a
				// string would fail here.
				if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument != null
						&& this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime != null)
					return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
				else
					return DateTime.MinValue;
			}
			// The reference document and its formatted date must exist. The setter does not create
			// them.
			set { this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
		}

		/// <summary>
		/// No null checks in either direction, so the seller order reference must exist.
		/// </summary>
		public DateTime SellerOrderDate
		{
			get { return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate(); }
			set { this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
		}


		/// <summary>
		/// Reads the effective period's complete date. The period and its complete date must exist.
		/// </summary>
		public DateTime CompleteDate
		{
			get { return this.mDocument.ExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.Item.dtGetDate(); }
			set { this.mDocument.ExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.Item.SetDate(value); }
		}

		/// <summary>
		/// Due date taken from the billing period's end. It is MinValue when absent, and import
		/// callers then fall back to the invoice date.
		/// </summary>
		public DateTime DueDate
		{
			get
			{
				// The Item below is not checked separately. A CompleteDateTime without an item
				// would fail.
				if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod != null
						&& this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime != null)
					return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime.Item.dtGetDate();
				else
					return DateTime.MinValue;
			}
			// The billing period and its complete date must already exist.
			set { this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime.Item.SetDate(value); }
		}

		/// <summary>
		/// Only OccurrenceDateTime is checked. The ActualDeliverySupplyChainEvent itself must
		/// exist.
		/// </summary>
		public DateTime ActualDeliveryOccurrenceDate
		{
			get
			{
				if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
					return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.Item.dtGetDate();
				else
					return DateTime.MinValue;
			}
			// The setter does not create the event or its date node.
			set { this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.Item.SetDate(value); }
		}

		/// <summary>
		/// Exposes the invoice currency as the name of the CurrencyCodeContentType member. It is
		/// empty when no currency node exists.
		/// </summary>
		public string CurrUnit
		{
			get
			{
				if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode != null)
					return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode.Value.ToString();
				else
					return string.Empty;
			}
			set
			{
				// Text that does not parse as a member is ignored silently and the previous
				// currency stays. The setter also needs InvoiceCurrencyCode to exist.
				CurrencyCodeContentType oCurrCountryCode;
				// Enum.TryParse without the ignore-case flag is case-sensitive, and it also
				// accepts numeric text as a raw enum value.
				if (Enum.TryParse(value, out oCurrCountryCode))
				{
					this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode.Value = oCurrCountryCode;
				}
			}
		}

		/// <summary>
		/// Sums every grand total entry that carries no currency or carries the invoice currency.
		/// For example, entries of 100 in the invoice currency, 5 in another currency and 20
		/// without a currency give 120.
		/// </summary>
		public decimal GrandTotalAmount
		{
			get
			{
				decimal nResult = 0;
				string zCurr = this.CurrUnit;
				TradeSettlementHeaderMonetarySummationType specifiedTradeSettlementHeaderMonetarySummation = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation;
				// Missing summation or grand-total nodes give 0 instead of failing.
				if (specifiedTradeSettlementHeaderMonetarySummation != null && specifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount != null)
				{
					foreach (var item in specifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount)
					{
						// An entry with a null currencyID always counts, even when CurrUnit is
						// empty.
						if (item.currencyID == null || item.currencyID == zCurr)
							nResult += item.Value;
					}
				}

				return nResult;
			}
		}

		/// <summary>
		/// One serializer per instance, created by the field initializer. It is therefore ready in
		/// every constructor, including those that do not chain to this().
		/// </summary>
		private XmlSerializer mSerializer = new XmlSerializer(typeof(CrossIndustryInvoiceType));

		/// <summary>
		/// Schema selector read by sDocumentContextParameterType. The default 1 means ZUGFeRD.
		/// </summary>
		private int mlSchema = 1;
		public int Schema => this.mlSchema;

		/// <summary>
		/// Creates an empty root with no child nodes. The order constructor chains here and then
		/// builds the nodes itself.
		/// </summary>
		public Document()
		{
			mDocument = new CrossIndustryInvoiceType();
		}

    /// <summary>
    /// Builds with schema 1, that is the ZUGFeRD context identifier.
    /// </summary>
    public Document(ClientInfo oClientInfo, Orders.SalesOrder oOrder)
      : this(oClientInfo, oOrder, 1)
    {
    }

    /// <summary>
    /// Maps a sales order into the graph. The step order matters, because later steps read nodes
    /// and order properties set by earlier ones.
    /// </summary>
    public Document(ClientInfo oClientInfo, Orders.SalesOrder oOrder, int lSchema)
		 : this()
		{
			// Any schema value other than these two enum members is ignored, and the default 1
			// stays.
			if (lSchema == (int)ZUGFeRDEnums.wfSchemaVersion.Zugferd2p2Extended || lSchema == (int)ZUGFeRDEnums.wfSchemaVersion.Facturx1p0Extended)
				this.mlSchema = lSchema;

      //== Add Fincancials
      oOrder.oMember.set_Prop("Fincancials", DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient));

			// Each step below sees the Fincancials value already copied onto the order member.
			// Code that reads it, such as the type code choice and the line, tax and summation
			// amounts, negates values when it is positive.
			this.mAddGuidelineSpecifiedDocumentContextParameter(oOrder.oMember);
      // Sets ExchangedDocument: ID, name, type code, language, issue date and header/footer notes.
      this.mAddHeaderExchangedDocument(oClientInfo, oOrder.oMember);
      // Must run before the agreement and settlement steps, because it creates
      // SupplyChainTradeTransaction and those steps write into it.
      this.mAddApplicableSupplyChainTradeDelivery(oClientInfo, oOrder.oMember);
      // Reads the delivery node created by the previous step for the referenced-document handling,
      // and then attaches the agreement to the transaction.
      this.mAddSupplyChainTradeAgreementType(oClientInfo, oOrder.oMember);
      // Creates a new settlement node. It must come before mHandlePositions, which stores sum
      // positions in this node's SpecifiedTradeAllowanceCharge.
      this.mAddApplicableSupplyChainTradeSettlement(oClientInfo, oOrder);
			// May recalculate the order before reading position values, which is why it precedes
			// the summation.
			this.mHandlePositions(oClientInfo, oOrder);
			// Runs last, because it totals the line items, the header allowances and charges, and
			// the tax breakdown written by the steps above.
			this.mAddMonetarySummation(oClientInfo, this.CrossIndustryDocumentType.SupplyChainTradeTransaction, oOrder);
		}

		/// <summary>
		/// Splits the order positions into line items and header allowances or charges, and assigns
		/// both arrays to the transaction.
		/// </summary>
		private void mHandlePositions(ClientInfo oClientInfo, Orders.SalesOrder oOrder)
		{
			string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");
			bool bPriceType = oOrder.oMember.get_bProp("PriceType", false);
			// For orders with PriceType set, the order first goes through
			// ZUGFeRDHelper.mRecalcOrder. The position values read below are those after that
			// call.
			if (bPriceType)
			{
				ZUGFeRDHelper.mRecalcOrder(oClientInfo, oOrder);
			}

			// Collects product-like positions, which become IncludedSupplyChainTradeLineItem.
			List<SupplyChainTradeLineItemType> lstPositions = new List<SupplyChainTradeLineItemType>();
			// Collects Sum positions, which become header-level SpecifiedTradeAllowanceCharge
			// entries.
			List<TradeAllowanceChargeType> lstSumPositions = new List<TradeAllowanceChargeType>();

			//== Handle Positions
			foreach (Orders.SalesOrderPos oPos in oOrder.Positions)
			{
				//== ignore deleted pos
				if (oPos.oMember.get_lProp("PosDeleted", 0) != 0 || oPos.oMember.get_bProp("IsInternalPos", false))
					continue;

				// Deleted and internal positions were skipped above, so only visible positions
				// reach this switch.
				int lPosType = oPos.oMember.get_lProp("PosType", 0);

				// Product, RealEstate and Partlist become line items, and Sum becomes a header
				// allowance or charge. Text, Page, Complement and any other type produce no
				// output.
				switch (lPosType)
				{
					case (int)ZUGFeRDEnums.wfOrderPosType.Product:
					case (int)ZUGFeRDEnums.wfOrderPosType.RealEstate:
					case (int)ZUGFeRDEnums.wfOrderPosType.Partlist:
						lstPositions.Add(this.mGetProductPosition(oClientInfo, oOrder, oPos));
						break;

					case (int)ZUGFeRDEnums.wfOrderPosType.Sum:
						// The order currency is passed so that the basis and actual amounts carry
						// a currencyID.
						lstSumPositions.Add(this.mGetSumPosition(oClientInfo, oPos, sCurrUnit));
						break;

					case (int)ZUGFeRDEnums.wfOrderPosType.Text:
						break;

					case (int)ZUGFeRDEnums.wfOrderPosType.Page:
						break;

					case (int)ZUGFeRDEnums.wfOrderPosType.Complement:
						break;
				}
			}

			//== Add Positions to Suppy Chain Trade Transaction
			if (lstPositions.Count > 0)
			{
				// Assigned only when non-empty. With no product positions the element stays null
				// and is omitted from the XML.
				CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem = lstPositions.ToArray();
			}

			//== Add Sum Positions to Suppy Chain Trade Transaction
			if (lstSumPositions.Count > 0)
			{
				// Sum positions are not line items, so they are stored at the header settlement
				// level where mAddMonetarySummation later reads them.
				CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge = lstSumPositions.ToArray();
			}
		}

		/// <summary>
		/// Builds one header allowance or charge from a Sum position. It also derives the tax
		/// category from the nearest preceding taxed product position.
		/// </summary>
		private TradeAllowanceChargeType mGetSumPosition(ClientInfo oClientInfo, Orders.SalesOrderPos oPos, string sCurrUnit)
		{
			// Only ExtraCharge is treated as a charge, and every other discount type counts as an
			// allowance.
			int lDiscountType = oPos.oMember.get_lProp("DiscountType", 0);
			decimal cPrice = oPos.oMember.get_cProp("Price", 0);
			decimal cPercent = oPos.oMember.get_cProp("Discount", 0);
			// DiscountS is the amount emitted as ActualAmount, after the sign handling below.
			decimal cActualAmount = oPos.oMember.get_cProp("DiscountS", 0);
			string sName = oPos.oMember.get_sProp("name1", "");
			int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);

			var specifiedTradeAllowanceCharge = new TradeAllowanceChargeType
			{
				ChargeIndicator = new IndicatorType()
			};

			// For a charge, the indicator is true and DiscountS keeps its sign. For anything else,
			// the indicator is false and DiscountS is negated, so a DiscountS of -12.50 becomes an
			// ActualAmount of 12.50.
			switch (lDiscountType)
			{
				case (int)ZUGFeRDEnums.wfPosDiscountType.ExtraCharge:
					specifiedTradeAllowanceCharge.ChargeIndicator.Item = true;
					break;
				default:
					specifiedTradeAllowanceCharge.ChargeIndicator.Item = false;
					cActualAmount *= -1;
					break;
			}

			// The reason is emitted only for a non-empty name1. Otherwise Reason stays null and is
			// omitted.
			if (!string.IsNullOrEmpty(sName))
			{
				specifiedTradeAllowanceCharge.Reason = new TextType { Value = sName };
			}

			// The percent is always emitted, even when Discount is 0.
			specifiedTradeAllowanceCharge.CalculationPercent = new PercentType { Value = cPercent };
			// Price serves as the basis, in the order currency.
			specifiedTradeAllowanceCharge.BasisAmount = new AmountType { Value = cPrice, currencyID = sCurrUnit };
			specifiedTradeAllowanceCharge.ActualAmount = new AmountType { Value = cActualAmount, currencyID = sCurrUnit };

			// not using these properties
			specifiedTradeAllowanceCharge.BasisQuantity = null;
			specifiedTradeAllowanceCharge.ReasonCode = null;

			// A positive tax key only triggers the lookup. The tax actually used is that of the
			// last taxed position with PosType 1, 2 or 3 and a lower PosIndex, read from the
			// stored rows.
			if (lTaxKey > 0)
			{
				// PosIndex and OrderID limit the query to earlier positions of the same order.
				int lPosIndex = oPos.oMember.get_lProp("PosIndex", 0);
				int lOrderID = oPos.oMember.get_lProp("OrderID", 0);
				// Sorting by PosIndex descending with TOP 1 picks the closest preceding position.
				var rsMainPos = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 1 TaxKey", "tdSalesOrderPos",
						"PosType IN (1,2,3) AND TaxKey>0 AND OrderID=" + lOrderID.ToString() + " AND PosIndex<" + lPosIndex.ToString(),
						string.Empty, "PosIndex desc", PublicEnums.wfEnumDataSources.wfDataSourceClient);

				// When no earlier taxed position exists, the charge gets no CategoryTradeTax.
				if (!rsMainPos.EOF)
				{
					lTaxKey = rsMainPos[0].lValue;
					// The rate comes from the found tax key, not from this Sum position's own key.
					decimal cTaxRate = Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
					// The category code must parse as a TaxCategoryCodeContentType member.
					// Otherwise no tax node is attached.
					if (Enum.TryParse(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxRate), out TaxCategoryCodeContentType oCategoryCode))
					{
						var clsTax = new TradeTaxType
						{
							TypeCode = new TaxTypeCodeType { Value = TaxTypeCodeContentType.VAT },
							CategoryCode = new TaxCategoryCodeType { Value = oCategoryCode },
							RateApplicablePercent = new PercentType { Value = cTaxRate },
						};

						specifiedTradeAllowanceCharge.CategoryTradeTax = clsTax;
					}
				}
			}

			return specifiedTradeAllowanceCharge;
		}

		/// <summary>
		/// Builds a line item that carries only the line ID and notes taken from PosText, name1 and
		/// name2, in that order. Each note is added only when non-empty, so empty texts give a null
		/// note array.
		/// </summary>
		private SupplyChainTradeLineItemType mGetTextPosition(ClientInfo oClientInfo, Orders.SalesOrderPos oPos)
		{
			var supplyChainTradeLineItemType = new SupplyChainTradeLineItemType
			{
				AssociatedDocumentLineDocument = new DocumentLineDocumentType
				{
					LineID = new IDType
					{
						Value = oPos.oMember.get_sProp("PosIndex", ""),
					}
				}
			};

			// Starts null so that a position without texts emits no IncludedNote.
			NoteType[] arrIncludedNote = null;
			string sText = oPos.oMember.get_sProp("PosText", "");
			if (!string.IsNullOrEmpty(sText))
			{
				// PosText, when present, always occupies the first slot.
				arrIncludedNote = new NoteType[1];
				arrIncludedNote[0] = new NoteType { Content = new TextType { Value = sText } };
			}

			sText = oPos.oMember.get_sProp("name1", "");
			if (!string.IsNullOrEmpty(sText))
			{
				// Creates the array if PosText was empty, otherwise grows it by one slot. For
				// example, empty PosText with name1 "A" and name2 "B" gives the notes [A, B].
				if (arrIncludedNote == null)
				{
					arrIncludedNote = new NoteType[1];
				}
				else
				{
					Array.Resize(ref arrIncludedNote, arrIncludedNote.Length + 1);
				}

				// GetUpperBound(0) addresses the slot that was just created or added.
				arrIncludedNote[arrIncludedNote.GetUpperBound(0)] = new NoteType { Content = new TextType { Value = sText } };
			}

			sText = oPos.oMember.get_sProp("name2", "");
			if (!string.IsNullOrEmpty(sText))
			{
				if (arrIncludedNote == null)
				{
					arrIncludedNote = new NoteType[1];
				}
				else
				{
					Array.Resize(ref arrIncludedNote, arrIncludedNote.Length + 1);
				}

				// The same grow-and-fill pattern as for name1, so name2 always lands after any
				// earlier notes.
				arrIncludedNote[arrIncludedNote.GetUpperBound(0)] = new NoteType { Content = new TextType { Value = sText } };
			}

			supplyChainTradeLineItemType.AssociatedDocumentLineDocument.IncludedNote = arrIncludedNote;
			return supplyChainTradeLineItemType;
		}


    /// <summary>
    /// Maps a product-like position to a line item: product identity and texts, tax, gross and net
    /// prices, billed quantity, line totals, variants and delivery date.
    /// </summary>
    private SupplyChainTradeLineItemType mGetProductPosition(ClientInfo oClientInfo, Orders.SalesOrder oOrder, Orders.SalesOrderPos oPos)
    {
      int lCustomerID = oOrder.oMember.get_lProp("CustomerID", 0);
      // The order currency is attached to every price and total on this line.
      string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");

      // The line ID is PosIndex taken as text.
      var supplyChainTradeLineItemType = new SupplyChainTradeLineItemType
      {
        AssociatedDocumentLineDocument = new DocumentLineDocumentType { LineID = new IDType { Value = oPos.oMember.get_sProp("PosIndex", ""), } },
        SpecifiedLineTradeAgreement = new LineTradeAgreementType(),
        SpecifiedTradeProduct = new TradeProductType(),
      };

      int lProductID = oPos.oMember.get_lProp("ProductID", 0);
      // The EAN lookup depends on product and unit. It is added as GlobalID only when the helper
      // returns text.
      string sEANNumber = ZUGFeRDHelper.sGetProductEANNumber(oClientInfo, lProductID, oPos.oMember.get_sProp("Unit", ""));
      if (!string.IsNullOrEmpty(sEANNumber))
      {
        supplyChainTradeLineItemType.SpecifiedTradeProduct.GlobalID = new IDType { Value = sEANNumber, schemeID = "0160" };
      }

      NoteType[] arrIncludedNote = null;
      string sText = oPos.oMember.get_sProp("name1", "");
      // name1 becomes the product name. It is omitted when empty.
      if (!string.IsNullOrEmpty(sText))
      {
        supplyChainTradeLineItemType.SpecifiedTradeProduct.Name = new TextType { Value = sText };
      }

      sText = oPos.oMember.get_sProp("PosText", "");
      if (!string.IsNullOrEmpty(sText))
      {
        // PosText is converted from HTML to plain text, and the result is checked again because
        // the conversion can leave nothing.
        sText = StringFunctions.gsConvertHTML2Plain(sText);

        if (!string.IsNullOrEmpty(sText))
          supplyChainTradeLineItemType.SpecifiedTradeProduct.Description = new TextType { Value = sText };
      }

      sText = oPos.oMember.get_sProp("name2", "");
      // name2 is emitted as the only line note, tagged with subject code "AAA".
      if (!string.IsNullOrEmpty(sText))
      {
        arrIncludedNote = new NoteType[1];

        arrIncludedNote[0] = new NoteType
        {
          Content = new TextType { Value = sText },
          SubjectCode = new CodeType { Value = "AAA" },
        };
      }

      supplyChainTradeLineItemType.AssociatedDocumentLineDocument.IncludedNote = arrIncludedNote;

      decimal cQuantity = oPos.oMember.get_cProp("Quantity", 0m);
      int lPriceDecimals = oPos.oMember.get_lProp("PriceDecimals", 0);
      decimal cTurnover = oPos.oMember.get_cProp("Turnover", 0m);
      decimal cPrice = oPos.oMember.get_cProp("Price", 0m);
      decimal cPriceUnit = oPos.oMember.get_cProp("PriceUnit", 0m);
      // A PriceUnit of 0 becomes 1, so the basis quantity of both price nodes is never 0.
      if (cPriceUnit == 0)
        cPriceUnit = 1;

      decimal cPriceS = oPos.oMember.get_cProp("PriceS", 0m);
      decimal cDiscountS = oPos.oMember.get_cProp("DiscountS", 0m);
      decimal cDiscount = oPos.oMember.get_cProp("Discount", 0m);
      int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
      string sUnit = oPos.oMember.get_sProp("Unit", "");

      // For order types with Fincancials set, only the quantity is negated here. Prices stay
      // positive, and the line totals are negated further down.
      if (oOrder.oMember.get_lProp("Fincancials", 0) > 0) //== Set negative values
      {
        cQuantity *= -1;
      }

      // An empty quantity code means no BilledQuantity is emitted. The delivery node is then
      // created only if a delivery date exists.
      string zQuantityCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);
      decimal cTaxPercent = default(decimal);
      supplyChainTradeLineItemType.SpecifiedLineTradeSettlement = new LineTradeSettlementType();
      // Line tax is emitted only for a positive tax key whose category code parses. Otherwise
      // ApplicableTradeTax stays null.
      if (lTaxKey > 0)
      {
        cTaxPercent = Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);

        if (Enum.TryParse(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxPercent), out TaxCategoryCodeContentType oCategoryCode))
        {
          var clsTax = new TradeTaxType
          {
            TypeCode = new TaxTypeCodeType { Value = TaxTypeCodeContentType.VAT },
            CategoryCode = new TaxCategoryCodeType { Value = oCategoryCode },
            RateApplicablePercent = new PercentType { Value = cTaxPercent },
          };

          // Exactly one tax entry per line.
          supplyChainTradeLineItemType.SpecifiedLineTradeSettlement.ApplicableTradeTax = new TradeTaxType[1];
          supplyChainTradeLineItemType.SpecifiedLineTradeSettlement.ApplicableTradeTax[0] = clsTax;
        }
      }

      // The gross price is Price per PriceUnit. The basis quantity deliberately has no unit code.
      var zeroPriceType = new TradePriceType
      {
        ChargeAmount = new AmountType { Value = cPrice, currencyID = sCurrUnit },
        BasisQuantity = new QuantityType { Value = cPriceUnit, unitCode = null },
      };

      // A non-zero Discount attaches a single allowance or charge to the gross price, with the
      // percent unchanged.
      if (cDiscount != 0)
      {
        var tradeAllowanceChargeType = new TradeAllowanceChargeType { CalculationPercent = new PercentType { Value = cDiscount } };

        // https://www.untdid.org/rundschreiben/2012_11/rs.pdf: The Element ‚Discount‘ is to be checked in the opposite way ~ therefore a discount is recorded here as a surcharge and a surcharge as a discount
        if (cDiscount < 0)
        {
          // Only a negative Discount sets the indicator to true. A positive Discount leaves
          // ChargeIndicator null, not false.
          tradeAllowanceChargeType.ChargeIndicator = new IndicatorType { Item = true };
        }

        tradeAllowanceChargeType.BasisAmount = new AmountType(4) { Value = cPrice, currencyID = sCurrUnit };

        // The amount is per price unit: a Discount of 10 on a Price of 80 gives 8, and -5 gives
        // -4. No currencyID is set on it.
        decimal zDiscountPosPrice = cDiscount * cPrice / 100;
        tradeAllowanceChargeType.ActualAmount = new AmountType(4) { Value = zDiscountPosPrice };
        zeroPriceType.AppliedTradeAllowanceCharge = new TradeAllowanceChargeType[1];
        zeroPriceType.AppliedTradeAllowanceCharge[0] = tradeAllowanceChargeType;
      }

      // The gross price node is attached whether or not a discount exists.
      supplyChainTradeLineItemType.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice = zeroPriceType;

      // The net price applies the percent: a Price of 80 with a Discount of 10 gives 72, and with
      // -5 gives 84.
      var sdrTransferedTradePrice = cPrice * (1 - (cDiscount / 100));

      var tradePriceType = new TradePriceType
      {
        ChargeAmount = new AmountType { Value = sdrTransferedTradePrice, currencyID = sCurrUnit },
        BasisQuantity = new QuantityType { Value = cPriceUnit, unitCode = null },
      };
      supplyChainTradeLineItemType.SpecifiedLineTradeAgreement.NetPriceProductTradePrice = tradePriceType;

      if (!string.IsNullOrEmpty(zQuantityCode))
      {
        // The delivery node is created here only when a unit code exists. The delivery-date block
        // below creates it otherwise.
        supplyChainTradeLineItemType.SpecifiedLineTradeDelivery = new LineTradeDeliveryType { BilledQuantity = new QuantityType { Value = cQuantity, unitCode = zQuantityCode } };
      }


      string productNumber = oPos.oMember.get_sProp("ProductNumber", "");
      string referenceNumber = oPos.oMember.get_sProp("ReferenceNumber", "");
      // The seller's article number, emitted only when present.
      if (productNumber.bIsNotNullOrEmpty())
        supplyChainTradeLineItemType.SpecifiedTradeProduct.SellerAssignedID = new IDType { Value = productNumber };
      
      // The reference number becomes the buyer-assigned product ID.
      if (!string.IsNullOrEmpty(referenceNumber))
      {
        supplyChainTradeLineItemType.SpecifiedTradeProduct.BuyerAssignedID = new IDType { Value = referenceNumber };
      }


      // Returns null when the position has no variants, so no referenced products are emitted in
      // that case.
      supplyChainTradeLineItemType.SpecifiedTradeProduct.IncludedReferencedProduct = this.mAddReferencedProductItems(oClientInfo, oPos, oOrder.oMember.get_lProp("CustomerID", 0));

      // The summation object is created first and then filled through the local alias below.
      supplyChainTradeLineItemType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation = new TradeSettlementLineMonetarySummationType();
      TradeSettlementLineMonetarySummationType specifiedTradeSettlementLineMonetarySummation = supplyChainTradeLineItemType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation;

      // The line total adds DiscountS to PriceS, and the allowance total is DiscountS alone. For
      // example, a PriceS of 200 with a DiscountS of -20 gives a line total of 180.
      decimal zLineTotalAmount = cPriceS + cDiscountS;
      decimal zTotalAllowanceChargeAmount = cDiscountS;

      // Both totals are negated for Fincancials types, mirroring the quantity negation above. The
      // example becomes -180 and 20.
      if (oOrder.oMember.get_lProp("Fincancials", 0) > 0) //== Set negative values
      {
        zLineTotalAmount = -zLineTotalAmount;
        zTotalAllowanceChargeAmount = -zTotalAllowanceChargeAmount;
      }

      specifiedTradeSettlementLineMonetarySummation.LineTotalAmount = new AmountType { Value = zLineTotalAmount, currencyID = sCurrUnit };

      // The allowance total is omitted for lines without a DiscountS.
      if (cDiscountS != 0)
      {
        specifiedTradeSettlementLineMonetarySummation.TotalAllowanceChargeAmount = new AmountType(4) { Value = zTotalAllowanceChargeAmount, currencyID = sCurrUnit };
      }

      // A DeliveryDate of new DateTime(0) equals MinValue, so unset dates fail the test below.
      var zDeliveryDate = oPos.oMember.get_dtProp("DeliveryDate", new DateTime(0));
      if (zDeliveryDate > DateTime.MinValue)
      {
        // The node may already exist from the billed-quantity step and is reused then.
        if (supplyChainTradeLineItemType.SpecifiedLineTradeDelivery == null)
          supplyChainTradeLineItemType.SpecifiedLineTradeDelivery = new LineTradeDeliveryType();

        // The date is written as yyyyMMdd using the helper's culture, and format "102" is paired
        // with that text.
        supplyChainTradeLineItemType.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent = new SupplyChainEventType
        {
          OccurrenceDateTime = new DateTimeType
          {
            Item = new DateTimeTypeDateTimeString
            {
              Value = zDeliveryDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture),
              format = "102",
            }
          }
        };
      }

      return supplyChainTradeLineItemType;
    }

    /// <summary>
    /// Lists a position's variants as referenced products. It returns null instead of an empty
    /// array, so the element is omitted when there is nothing to list.
    /// </summary>
    private ReferencedProductType[] mAddReferencedProductItems(ClientInfo oClientInfo, Orders.SalesOrderPos oPos, int lCustomerID)
		{
			int lProductID = oPos.oMember.get_lProp("ProductID", 0);
			bool bHasVariants = oPos.oMember.get_bProp("HasVariants", false);

			// A position without a product or without the HasVariants flag produces no variant
			// list.
			if (lProductID == 0 || !bHasVariants)
			{
				return null;
			}

			var items = new List<ReferencedProductType>();
			string sUnit = oPos.oMember.get_sProp("Unit", "");
			// Every variant uses the parent position's unit code for its quantity.
			string zQuantityCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);

			// produce items

			foreach (Orders.SalesOrderPosVar variant in oPos.Variants)
			{
				// The helper computes the variant's name, description and GlobalID from customer,
				// position and variant.
				var zVariant = new ZUGFeRDHelper.ReferencedProductType(oClientInfo, lCustomerID, oPos, variant);
				// A variant without a name is skipped entirely.
				if (string.IsNullOrEmpty(zVariant.Name))
				{
					continue; // produce nothing for empty results
				}

				var specifiedReferencedProductType = new ReferencedProductType
				{
					UnitQuantity = new QuantityType { unitCode = zQuantityCode, Value = variant.oMember.get_cProp("Quantity", 0) },
					Name = new TextType { Value = zVariant.Name },
				};

				// The description is added only when it differs from the name.
				if (!string.IsNullOrEmpty(zVariant.Description) && zVariant.Name != zVariant.Description)
				{
					// avoid duplication of information
					specifiedReferencedProductType.Description = new TextType { Value = zVariant.Description };
				}

				// A GlobalID is copied only when the helper keyed it with "0160". Values under any
				// other key are dropped.
				if (!string.IsNullOrEmpty(zVariant.GlobalID.Value) && zVariant.GlobalID.Key == "0160")
				{
					specifiedReferencedProductType.GlobalID = new IDType { Value = zVariant.GlobalID.Value, schemeID = "0160" };
				}

				items.Add(specifiedReferencedProductType);
			}

			// finalization

			if (items.Count > 0)
			{
				// Reached only when at least one variant had a name.
				return items.ToArray();
			}
			else
			{
				return null;
			}
		}

    /// <summary>
    /// Replaces the header settlement with a new node and fills currency, invoicee, payment means,
    /// tax breakdown and payment terms. It must run before the positions and the monetary
    /// summation, which write and read this node.
    /// </summary>
    private void mAddApplicableSupplyChainTradeSettlement(ClientInfo oClientInfo, Orders.SalesOrder oOrder)
    {
      string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");
      this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement = new HeaderTradeSettlementType();
      var applicableHeaderTradeSettlement = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement;

      // An unparsable or empty currency leaves InvoiceCurrencyCode null. The CurrUnit property
      // then reads as empty.
      if (Enum.TryParse(sCurrUnit, out CurrencyCodeContentType oCurrCountryCode))
      {
        applicableHeaderTradeSettlement.InvoiceCurrencyCode = new CurrencyCodeType
        {
          Value = oCurrCountryCode,
        };
      }


      // No invoicee party is created when the order has no InvoiceTo customer.
      int lInvoiceTo = oOrder.oMember.get_lProp("InvoiceTo", 0);
      if (lInvoiceTo != 0)
      {
        // The invoice-to customer's DUNS number, taken from its address, is preferred as the
        // invoicee's identity.
        string sDUNS = DataMethods.gsGetDBValue(oClientInfo, "a.DUNSNumber", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID",
            "c.CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
        // Without a DUNS number, the customer number becomes a plain ID. If both are empty, no
        // invoicee node is created.
        if (string.IsNullOrEmpty(sDUNS))
        {
          string sCustomerNumber = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (!string.IsNullOrEmpty(sCustomerNumber))
          {
            applicableHeaderTradeSettlement.InvoiceeTradeParty = new TradePartyType { ID = new IDType { Value = sCustomerNumber } };
          }
        }
        else
        {
          applicableHeaderTradeSettlement.InvoiceeTradeParty = new TradePartyType();
          applicableHeaderTradeSettlement.InvoiceeTradeParty.GlobalID = new IDType[1];
          // The DUNS value is tagged with scheme "0060". The same pairing is used for the buyer
          // and the seller parties.
          applicableHeaderTradeSettlement.InvoiceeTradeParty.GlobalID[0] = new IDType { Value = sDUNS, schemeID = "0060" };
        }
      }

      // When an invoicee node exists, mSetTradePartyAddress fills it from the PA-prefixed order
      // fields, and the "PA" prefix also makes it look up the InvoiceTo customer number.
      this.mSetTradePartyAddress(oClientInfo, applicableHeaderTradeSettlement.InvoiceeTradeParty, oOrder.oMember, "PA");

      // A null result means the collection type gives no payment means code, and the element is
      // then left out.
      TradeSettlementPaymentMeansType oTradeSettlementPaymentMeans = this.mGetTradeSettlementPaymentMeans(oClientInfo, oOrder, sCurrUnit);
      if (oTradeSettlementPaymentMeans == null)
      {
        applicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans = null;
      }
      else
      {
        applicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans = new TradeSettlementPaymentMeansType[1];
        applicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0] = oTradeSettlementPaymentMeans;
      }

      // The tax breakdown must be stored before mAddMonetarySummation, which compares its
      // CalculatedAmount sum with the order's TaxSum.
      applicableHeaderTradeSettlement.ApplicableTradeTax = this.mGetApplicableTradeTax(oClientInfo, oOrder);
      // Writes SpecifiedTradePaymentTerms onto the settlement node created above.
      this.mAddSpecifiedTradePaymentTerms(oClientInfo, oOrder);
    }

    /// <summary>
    /// Computes the header totals. Net, tax and grand total come from the order, the line and
    /// allowance totals come from the graph, and the tax is aligned with the emitted breakdown when
    /// the two differ only by rounding.
    /// </summary>
    private void mAddMonetarySummation(ClientInfo oClientInfo, SupplyChainTradeTransactionType oSupplyChainTradeTransaction, Orders.SalesOrder oOrder)
    {
      string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");
      decimal cOrderSumGross = oOrder.oMember.get_cProp("OrderSumGross", 0);
      decimal cOrderTaxSum = oOrder.oMember.get_cProp("TaxSum", 0);

      // For Fincancials types both order sums are negated, so all header amounts carry the same
      // sign as the negated line totals.
      if (oOrder.oMember.get_lProp("Fincancials", 0) > 0) //== Set negative values
      {
        cOrderTaxSum = -cOrderTaxSum;
        cOrderSumGross = -cOrderSumGross;
      }

      // Net is fixed from the order values before any rounding correction, so only tax and gross
      // move below.
      decimal cOrderSumNet = cOrderSumGross - cOrderTaxSum;


      // taxation bug: if rounding determines the taxation, then it has to be adjusted

      if (oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.ApplicableTradeTax != null)
      {
        // Sums the CalculatedAmount values of the breakdown written by mGetApplicableTradeTax.
        decimal cTempTax = 0m;
        foreach (var oTax in oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.ApplicableTradeTax)
        {
          // was set before
          if (oTax.CalculatedAmount != null)
            cTempTax += oTax.CalculatedAmount.Value;
        }
        if (cTempTax != cOrderTaxSum)
        {
          // A difference below 0.05 is treated as rounding, and the breakdown sum replaces TaxSum.
          // For example, a TaxSum of 19.02 against a breakdown of 19.00 gives a tax of 19.00 and a
          // gross of net plus 19.00. Larger differences keep the order values.
          if (Math.Abs(cOrderTaxSum - cTempTax) < 0.05m)
          {
            // correct accordingly
            cOrderTaxSum = cTempTax;
            cOrderSumGross = cOrderSumNet + cOrderTaxSum;
          }
        }
      }

      decimal cLineTotalAmount = 0;
      decimal cChargeTotalAmount = 0;
      decimal cAllowanceTotalAmount = 0;

      // Null when the order had no product-like positions. The line total then stays 0.
      if (oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null)
      {
        foreach (var orderSumPos in oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
        {
          //note that SpecifiedLineTradeSettlement is required and is already set
          if (orderSumPos.SpecifiedLineTradeSettlement != null && orderSumPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null)
          {
            // Adds the line totals exactly as emitted, already negated for Fincancials types.
            cLineTotalAmount += orderSumPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
          }
        }
      }

      // Entries come from Sum positions. Entries with an indicator of true count as charges, and
      // those with false or a missing indicator count as allowances.
      if (oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge != null)
      {
        foreach (var speSpecifiedTradeAllowanceCharge in oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge)
        {
          //note that ActualAmount is required and is already set
          if (speSpecifiedTradeAllowanceCharge.ActualAmount != null)
          {
            if (speSpecifiedTradeAllowanceCharge.ChargeIndicator != null && speSpecifiedTradeAllowanceCharge.ChargeIndicator.Item)
            {
              cChargeTotalAmount += speSpecifiedTradeAllowanceCharge.ActualAmount.Value;
            }
            else
            {
              cAllowanceTotalAmount += speSpecifiedTradeAllowanceCharge.ActualAmount.Value;
            }
          }

        }
      }

      // Both totals are emitted as magnitudes, whatever sign mGetSumPosition gave the individual
      // amounts.
      cChargeTotalAmount = Math.Abs(cChargeTotalAmount);
      cAllowanceTotalAmount = Math.Abs(cAllowanceTotalAmount);

      oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation = new TradeSettlementHeaderMonetarySummationType();
      var specifiedTradeSettlementHeaderMonetarySummation = oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation;

      specifiedTradeSettlementHeaderMonetarySummation.LineTotalAmount = new AmountType { Value = cLineTotalAmount, currencyID = sCurrUnit };
      specifiedTradeSettlementHeaderMonetarySummation.ChargeTotalAmount = new AmountType { Value = cChargeTotalAmount, currencyID = sCurrUnit };
      specifiedTradeSettlementHeaderMonetarySummation.AllowanceTotalAmount = new AmountType { Value = cAllowanceTotalAmount, currencyID = sCurrUnit };
      specifiedTradeSettlementHeaderMonetarySummation.TaxBasisTotalAmount = new AmountType[1];
      // The tax basis is the order net, not the line total adjusted by charges and allowances.
      specifiedTradeSettlementHeaderMonetarySummation.TaxBasisTotalAmount[0] = new AmountType { Value = cOrderSumNet, currencyID = sCurrUnit };
      specifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount = new AmountType[1];
      specifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount[0] = new AmountType { Value = cOrderSumGross, currencyID = sCurrUnit };
      specifiedTradeSettlementHeaderMonetarySummation.TaxTotalAmount = new AmountType[1];
      specifiedTradeSettlementHeaderMonetarySummation.TaxTotalAmount[0] = new AmountType { Value = cOrderTaxSum, currencyID = sCurrUnit };
      // No prepayment is modelled, so the due payable amount below equals the grand total.
      specifiedTradeSettlementHeaderMonetarySummation.TotalPrepaidAmount = new AmountType { Value = Convert.ToDecimal(0d), currencyID = sCurrUnit };
      specifiedTradeSettlementHeaderMonetarySummation.DuePayableAmount = new AmountType { Value = cOrderSumGross, currencyID = sCurrUnit };
    }

    /// <summary>
    /// Turns each order payment into payment terms: one per net target and one per cash discount
    /// stage, or a single description-only term. The array is stored only when at least one term
    /// exists.
    /// </summary>
    private void mAddSpecifiedTradePaymentTerms(ClientInfo oClientInfo, Orders.SalesOrder oOrder)
    {
      var colPaymentTerms = new List<TradePaymentTermsType>();
      string zCurr = oOrder.oMember.get_sProp("CurrUnit", "");
      // The booking date is the fallback base date for payments without a valuta date.
      DateTime dtBookingDate = oOrder.oMember.get_dtProp("BookingDate", new DateTime(0));
      // Used to decide whether a payment covers only part of the order.
      decimal cOrderSumGross = oOrder.oMember.get_cProp("OrderSumGross", 0);

      // conditions
      foreach (Orders.SalesOrderPayment oPayment in oOrder.Payments)
      {
        int lPaymentTarget = oPayment.oMember.get_lProp("PaymentTarget", 0);
        int lCashDiscountDuration1 = oPayment.oMember.get_lProp("CashDiscountDuration1", 0);
        int lCashDiscountDuration2 = oPayment.oMember.get_lProp("CashDiscountDuration2", 0);
        decimal cCashDiscountPercent1 = oPayment.oMember.get_cProp("CashDiscountPercent1", 0);
        decimal cCashDiscountPercent2 = oPayment.oMember.get_cProp("CashDiscountPercent2", 0);
        decimal cPaymentSum = oPayment.oMember.get_cProp("PaymentSum", 0);

        TradePaymentTermsType tradePaymentTermsType;

        DateTime dtValutaDate = oPayment.oMember.get_dtProp("ValutaDate", new DateTime(0));
        // An unset valuta date means the due dates count from the booking date.
        if (dtValutaDate == DateTime.MinValue)
        {
          dtValutaDate = dtBookingDate;
        }

        int lPaymentCondition = oPayment.oMember.get_lProp("PaymentCondition", 0);
        string sPaymentConditionDesc = null;
        TextType tePaymentConditionDesc = null;
        // Looks up both the long and the short condition text. The short text is preferred
        // wherever a description is set.
        if (lPaymentCondition > 0)
        {
          sPaymentConditionDesc = DataMethods.gsGetDBValue(oClientInfo, "ConditionDesc", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
          string sPaymentConditionShortDesc = DataMethods.gsGetDBValue(oClientInfo, "ConditionShortDesc", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (!string.IsNullOrEmpty(sPaymentConditionShortDesc))
          {
            tePaymentConditionDesc = new TextType { Value = sPaymentConditionShortDesc };
          }
        }

        // Any positive day count produces dated terms, one for each positive count.
        if (lPaymentTarget > 0 || lCashDiscountDuration1 > 0 || lCashDiscountDuration2 > 0)
        {
          if (lPaymentTarget > 0)
          {
            tradePaymentTermsType = new TradePaymentTermsType();
            tradePaymentTermsType.DueDateDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
            // Due date = base date plus the target days. For example, 30 days give a due date 30
            // days after the valuta date.
            tradePaymentTermsType.DueDateDateTime.Item.SetDate(DataTypeFunctions.DateAdd("d", (double)lPaymentTarget, dtValutaDate));

            // Set only when the payment has its own sum that differs from the order gross, marking
            // a partial payment.
            if (cPaymentSum != 0 && cPaymentSum != cOrderSumGross)
            {
              tradePaymentTermsType.PartialPaymentAmount = new AmountType { Value = cPaymentSum, currencyID = zCurr };
            }

            // The net target is emitted as a discount term of 0 percent over the target days.
            TradePaymentDiscountTermsType oTradePaymentDiscountTerms = this.mGetTradePaymentDiscountTerm(lPaymentTarget, 0);
            // The basis date is emitted only when it differs from the booking date.
            if (dtValutaDate != dtBookingDate)
            {
              oTradePaymentDiscountTerms.BasisDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
              oTradePaymentDiscountTerms.BasisDateTime.Item.SetDate(dtValutaDate);
            }

            tradePaymentTermsType.ApplicableTradePaymentDiscountTerms = oTradePaymentDiscountTerms;

            if (tePaymentConditionDesc != null)
            {
              tradePaymentTermsType.Description = tePaymentConditionDesc;
            }
            else
            {
              // Without a short condition text, a translated text is built from the target, such
              // as "30 Tage netto".
              tradePaymentTermsType.Description = new TextType { Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, $"{lPaymentTarget} Tage netto") };
            }

            colPaymentTerms.Add(tradePaymentTermsType);
          }

          // First cash discount stage: due after its own days, with its percent.
          if (lCashDiscountDuration1 > 0)
          {
            tradePaymentTermsType = new TradePaymentTermsType();
            tradePaymentTermsType.DueDateDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
            tradePaymentTermsType.DueDateDateTime.Item.SetDate(DataTypeFunctions.DateAdd("d", (double)lCashDiscountDuration1, dtValutaDate));

            if (cPaymentSum != 0 && cPaymentSum != cOrderSumGross)
            {
              tradePaymentTermsType.PartialPaymentAmount = new AmountType { Value = cPaymentSum, currencyID = zCurr };
            }

            TradePaymentDiscountTermsType tradePaymentDiscountTerm = this.mGetTradePaymentDiscountTerm(lCashDiscountDuration1, cCashDiscountPercent1);
            if (dtValutaDate != dtBookingDate)
            {
              tradePaymentDiscountTerm.BasisDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
              tradePaymentDiscountTerm.BasisDateTime.Item.SetDate(dtValutaDate);
            }

            tradePaymentTermsType.ApplicableTradePaymentDiscountTerms = tradePaymentDiscountTerm;

            if (tePaymentConditionDesc != null)
            {
              tradePaymentTermsType.Description = tePaymentConditionDesc;
            }
            else
            {
              // The percent is formatted with one decimal, for example 2 becomes "2.0" (the
              // separator follows the current culture) in "2.0% bei Zahlung innerhalb 10 Tagen
              // nach Rechnungsdatum".
              tradePaymentTermsType.Description = new TextType { Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, $"{cCashDiscountPercent1.ToString("F1")}% bei Zahlung innerhalb {lCashDiscountDuration1} Tagen nach Rechnungsdatum") };
            }

            colPaymentTerms.Add(tradePaymentTermsType);
          }

          // Second cash discount stage, built exactly like the first one with its own days and
          // percent.
          if (lCashDiscountDuration2 > 0)
          {
            tradePaymentTermsType = new TradePaymentTermsType();
            tradePaymentTermsType.DueDateDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
            tradePaymentTermsType.DueDateDateTime.Item.SetDate(DataTypeFunctions.DateAdd("d", (double)lCashDiscountDuration2, dtValutaDate));

            if (cPaymentSum != 0 && cPaymentSum != cOrderSumGross)
            {
              tradePaymentTermsType.PartialPaymentAmount = new AmountType { Value = cPaymentSum, currencyID = zCurr };
            }

            TradePaymentDiscountTermsType tradePaymentDiscountTerm = this.mGetTradePaymentDiscountTerm(lCashDiscountDuration2, cCashDiscountPercent2);
            if (dtValutaDate != dtBookingDate)
            {
              tradePaymentDiscountTerm.BasisDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
              tradePaymentDiscountTerm.BasisDateTime.Item.SetDate(dtValutaDate);
            }

            tradePaymentTermsType.ApplicableTradePaymentDiscountTerms = tradePaymentDiscountTerm;

            if (tePaymentConditionDesc != null)
            {
              tradePaymentTermsType.Description = tePaymentConditionDesc;
            }
            else
            {
              tradePaymentTermsType.Description = new TextType { Value = Sys.Main.Dictionary.gsTranslate(oClientInfo, $"{cCashDiscountPercent2.ToString("F1")}% bei Zahlung innerhalb {lCashDiscountDuration2} Tagen nach Rechnungsdatum") };
            }

            colPaymentTerms.Add(tradePaymentTermsType);
          }
        }
        else if (!string.IsNullOrEmpty(sPaymentConditionDesc) || tePaymentConditionDesc != null)
        {
          tradePaymentTermsType = new TradePaymentTermsType();
          if (tePaymentConditionDesc != null)
          {
            tradePaymentTermsType.Description = tePaymentConditionDesc;
          }
          else
          {
            // The long description is used only when the condition has no short text.
            tradePaymentTermsType.Description = new TextType { Value = sPaymentConditionDesc };
          }

          // The date is written directly as yyyyMMdd with format "102", not through SetDate as in
          // the branches above.
          tradePaymentTermsType.DueDateDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString { Value = dtValutaDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format = "102" } };
          if (cPaymentSum != 0 && cPaymentSum != cOrderSumGross)
          {
            tradePaymentTermsType.PartialPaymentAmount = new AmountType { Value = cPaymentSum, currencyID = zCurr };
          }

          colPaymentTerms.Add(tradePaymentTermsType);
        }
      }

      // An order without payments, or whose payments have neither days nor condition texts, leaves
      // the terms element null.
      if (colPaymentTerms.Count > 0)
        this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms = colPaymentTerms.ToArray();
    }

    /// <summary>
    /// Wraps the days as a DAY measure together with a percent. The net-target caller passes 0
    /// percent.
    /// </summary>
    private TradePaymentDiscountTermsType mGetTradePaymentDiscountTerm(int lCashDiscountDuration, decimal cCashDiscountPercent)
    {
      var tradePaymentDiscountTermsType = new TradePaymentDiscountTermsType { BasisPeriodMeasure = new MeasureType { unitCode = "DAY", Value = (decimal)lCashDiscountDuration }, CalculationPercent = new PercentType { Value = cCashDiscountPercent } };

      return tradePaymentDiscountTermsType;
    }

    /// <summary>
    /// Builds the VAT breakdown from the order's tax entries. Entries with the same category and
    /// rate are merged, and each tax amount is recomputed from its base instead of copying the
    /// order's value.
    /// </summary>
    private TradeTaxType[] mGetApplicableTradeTax(ClientInfo oClientInfo, Orders.SalesOrder oOrder)
    {
      // Fincancials types get negated bases and taxes, consistent with the line totals.
      bool bNegative = oOrder.oMember.get_lProp("Fincancials", 0) > 0;
      bool bPriceType = oOrder.oMember.get_bProp("PriceType", false);
      List<TradeTaxType> oTradeTaxes = new List<TradeTaxType>();
      foreach (Orders.SalesOrderTax oTax in oOrder.Taxes)
      {
        // Entries whose category code does not parse are dropped, and their base is then missing
        // from the breakdown.
        if (Enum.TryParse(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, oTax.lTaxKey, oTax.cTaxRate), out TaxCategoryCodeContentType oCategoryCode))
        {
          decimal cNetValue = oTax.cTaxBase;
          decimal cTaxValue = oTax.cTaxValue;
          if (bNegative)
          {
            cNetValue = -cNetValue;
            cTaxValue = -cTaxValue;
          }

          // For PriceType orders the stored base is reduced by the tax, so it becomes a net base.
          if (bPriceType)
          {
            cNetValue -= cTaxValue;
          }

          // is there already an entry with a different base?
          TradeTaxType clsTax = this.mGetFirstTaxType(oTradeTaxes, oCategoryCode, oTax.cTaxRate);

          if (clsTax == null)
          {
            // A new entry's tax is rounded to 2 places away from zero. A base of 100.05 at 19
            // percent gives 19.0095, which becomes 19.01.
            cTaxValue = decimal.Round(cNetValue * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
            clsTax = new TradeTaxType
            {
              TypeCode = new TaxTypeCodeType { Value = TaxTypeCodeContentType.VAT },
              CategoryCode = new TaxCategoryCodeType { Value = oCategoryCode },
              RateApplicablePercent = new PercentType { Value = oTax.cTaxRate },
              BasisAmount = new AmountType { Value = cNetValue },
              CalculatedAmount = new AmountType { Value = cTaxValue }, // here rounding is applied
            };

            oTradeTaxes.Add(clsTax);
          }
          else
          {
            // adjust the values
            clsTax.BasisAmount.Value += cNetValue;
            // After merging, the tax is recomputed from the combined base rather than added. Two
            // bases of 10.07 at 7 percent give 0.70 each separately, but the merged 20.14 gives
            // 1.41.
            cTaxValue = decimal.Round(clsTax.BasisAmount.Value * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
            clsTax.CalculatedAmount.Value = cTaxValue;
          }
        }
      }

      return oTradeTaxes.ToArray();
    }

    /// <summary>
    /// Linear search over the entries built so far. The first entry matching both category and rate
    /// wins, and null means no match.
    /// </summary>
    private TradeTaxType mGetFirstTaxType(List<TradeTaxType> oTradeTaxTypes, TaxCategoryCodeContentType oCategoryCode, decimal cTaxRate)
    {
      foreach (TradeTaxType oTradeTaxType in oTradeTaxTypes)
      {
        if (oTradeTaxType.CategoryCode.Value == oCategoryCode && oTradeTaxType.RateApplicablePercent.Value == cTaxRate)
        {
          return oTradeTaxType;
        }
      }

      return null;
    }

    /// <summary>
    /// Derives the payment means from the default payment's collection type. It returns null when
    /// there are no payments, no collection type row, or no usable code.
    /// </summary>
    private TradeSettlementPaymentMeansType mGetTradeSettlementPaymentMeans(ClientInfo oClientInfo, Orders.SalesOrder oOrder, string sCurrUnit)
    {
      TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType = null;

      Orders.SalesOrderPayments oPayments = oOrder.Payments;
      if (oPayments.lCount() > 0)
      {
        // Only the default payment is considered, even when the order has several payments.
        Orders.SalesOrderPayment oDefaultPayment = oPayments.oDefaultPayment;
        Recordset rsCollectionType = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCollectionTypes",
              "CollectionTypeID=" + Sys.Data.Extensions.gs2Sql(oDefaultPayment.oMember.get_sProp("CollectionType", "")), "", "",
              PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (!rsCollectionType.EOF)
        {
          // XInvoiceCode holds the payment means code, and XInvoiceAddBankData decides whether
          // account or card details are added.
          int lXInvoiceCode = rsCollectionType.get_Item("XInvoiceCode").lValue;
          bool bXInvoiceAddBankData = rsCollectionType.get_Item("XInvoiceAddBankData").bValue;
          if (lXInvoiceCode > 0)
          {
            // The number is looked up as a member name, so a code of 30 matches the member Item30.
            // A code without such a member yields no payment means.
            if (Enum.TryParse("Item" + lXInvoiceCode.ToString(), out PaymentMeansCodeContentType zPaymentMeansCodeContentType))
            {
              oTradeSettlementPaymentMeansType = new TradeSettlementPaymentMeansType();
              // The collection type's own description becomes the payment means information text.
              oTradeSettlementPaymentMeansType.Information = new TextType { Value = rsCollectionType.get_Item("CollectionTypeDesc").sValue };
              oTradeSettlementPaymentMeansType.TypeCode = new PaymentMeansCodeType { Value = zPaymentMeansCodeContentType };
              if (bXInvoiceAddBankData)
              {
                // The bank detail comes from one source: the card data for CreditCard, the
                // customer's IBAN for the two debit codes when debit advice is allowed, and the
                // seller's own account otherwise.
                if (lXInvoiceCode == (int)ZUGFeRDEnums.wfPaymentMeansCodeContentType.CreditCard)
                {
                  // only first six characters of credit card numbers can legally be transmitted
                  string zDebitedAccountID = StringFunctions.Left(oDefaultPayment.oMember.get_sProp("CreditCardNumber", ""), 6);
                  string zName = oDefaultPayment.oMember.get_sProp("CreditCardHolder", "");
                  oTradeSettlementPaymentMeansType.ApplicableTradeSettlementFinancialCard = new TradeSettlementFinancialCardType { ID = new IDType { Value = zDebitedAccountID }, CardholderName = new TextType { Value = zName } };
                }
                else if (rsCollectionType.get_Item("DebitAdviceAllowed").bValue && (lXInvoiceCode == (int)ZUGFeRDEnums.wfPaymentMeansCodeContentType.DebitTransfer || lXInvoiceCode == (int)ZUGFeRDEnums.wfPaymentMeansCodeContentType.ACHCreditDebit))
                {
                  int lCustomerID = oOrder.oMember.get_lProp("CustomerID", 0);
                  int lBankDataID = oOrder.oMember.get_lProp("BankDataID", 0);
                  // A bank data ID on the order overrides the one on the default payment.
                  if (lBankDataID == 0)
                    lBankDataID = oDefaultPayment.oMember.get_lProp("BankDataID", 0);

                  DynamicObject oCustomerBankData = ZUGFeRDHelper.getCustomerBankData(oClientInfo, lBankDataID, lCustomerID);
                  string zIBAN = oCustomerBankData.get_sProp("BankIBAN", "");
                  // A customer without an IBAN gets no debtor account node.
                  if (!string.IsNullOrEmpty(zIBAN))
                  {
                    oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount = new DebtorFinancialAccountType { IBANID = new IDType { Value = oCustomerBankData.get_sProp("BankIBAN", "") } };
                  }
                }
                else
                {
                  int lDivisionNr = oOrder.oMember.get_lProp("DivisionNr", 0);
                  // The seller account is chosen by the order currency and division.
                  DynamicObject oBankAccounts = ZUGFeRDHelper.getBankAccount(oClientInfo, sCurrUnit, lDivisionNr);
                  // An empty property set means the helper found no account, and then no creditor
                  // node is added.
                  if (oBankAccounts.lPropertyCount > 0)
                  {
                    oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount = new CreditorFinancialAccountType();

                    // The owner name and the IBAN are each set only when non-empty, so the
                    // creditor node can end up with only one of them.
                    if (oBankAccounts.get_sProp("BankAccountOwner", "").bIsNotNullOrEmpty())
                    {
                      oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.AccountName = new TextType { Value = oBankAccounts.get_sProp("BankAccountOwner", "") };
                    }

                    if (oBankAccounts.get_sProp("BankIBAN", "").bIsNotNullOrEmpty())
                      oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID = new IDType { Value = oBankAccounts.get_sProp("BankIBAN", "") };
                  }
                }
              }
            }
          }
        }
      }

      return oTradeSettlementPaymentMeansType;
    }

    /// <summary>
    /// Sets the debtor IBAN whenever the bank data has any property, even if BankIBAN itself is
    /// empty.
    /// </summary>
    private void mSetPayerPartyDebtorFinancialAccount(TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType, DynamicObject oCustomerBankData)
		{
			if (oCustomerBankData.lPropertyCount > 0)
			{
				oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount = new DebtorFinancialAccountType { IBANID = new IDType { Value = oCustomerBankData.get_sProp("BankIBAN", "") } };
			}
		}

		/// <summary>
		/// Same creditor mapping as the inline branch of mGetTradeSettlementPaymentMeans: the node
		/// is created only for a non-empty bank record, and the owner and IBAN are each optional.
		/// </summary>
		private void mSetPayeePartyCreditorFinancialAccount(TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType, DynamicObject oSupplierBankData)
		{
			if (oSupplierBankData.lPropertyCount > 0)
			{
				oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount = new CreditorFinancialAccountType();

				if (oSupplierBankData.get_sProp("BankAccountOwner", "").bIsNotNullOrEmpty())
				{
					oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.AccountName = new TextType { Value = oSupplierBankData.get_sProp("BankAccountOwner", "") };
				}

				if (oSupplierBankData.get_sProp("BankIBAN", "").bIsNotNullOrEmpty())
					oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID = new IDType { Value = oSupplierBankData.get_sProp("BankIBAN", "") };
			}
		}

		/// <summary>
		/// Replaces the document context. The guideline ID comes from the schema selection, and
		/// ReferenceText, when not blank, doubles as the business process ID.
		/// </summary>
		private void mAddGuidelineSpecifiedDocumentContextParameter(DynamicObject oMember)
		{
			this.CrossIndustryDocumentType.ExchangedDocumentContext = new ExchangedDocumentContextType();
			var exchangedDocumentContextType = this.CrossIndustryDocumentType.ExchangedDocumentContext;

			exchangedDocumentContextType.GuidelineSpecifiedDocumentContextParameter = new DocumentContextParameterType { ID = new IDType { Value = this.sDocumentContextParameterType } };

			string sReferenceText = oMember.get_sProp("ReferenceText", "");
			// Whitespace-only text is treated as absent. mAddReferencedDocuments applies the same
			// test when it uses ReferenceText as a fallback buyer order reference.
			if (!string.IsNullOrWhiteSpace(sReferenceText))
			{
				exchangedDocumentContextType.BusinessProcessSpecifiedDocumentContextParameter = new DocumentContextParameterType { ID = new IDType { Value = sReferenceText } };
			}
		}

    /// <summary>
    /// Builds ExchangedDocument: number, type name, type code, language, issue date and
    /// header/footer notes.
    /// </summary>
    private void mAddHeaderExchangedDocument(ClientInfo oClientInfo, DynamicObject oMember)
    {
      DateTime dtOrderDate = oMember.get_dtProp("OrderDate", new DateTime(0));
      // The booking date stands in for a missing order date. If both are unset, the issue date is
      // written from MinValue.
      if (dtOrderDate == DateTime.MinValue)
      {
        dtOrderDate = oMember.get_dtProp("BookingDate", new DateTime(0));
      }

      // The order type table can name the document code directly. A value of 0, or one without an
      // "Item" member, falls back to the rules below.
      int lInvoiceTypeCode = DataMethods.glGetDBValue(oClientInfo, "DocumentCodeContentType", "tdSalesOrderTypes", "OrderType=" + oMember.get_lProp("OrderType", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (lInvoiceTypeCode == 0 || !Enum.TryParse("Item" + lInvoiceTypeCode.ToString(), out DocumentCodeContentType invoiceTypeCode))
      {
        // E-Rechnung 2.x validiert nicht das Zusammenspiel AP <-> Rechnungscode
        // Wir orientieren uns daher an § 14 Abs. 1  Satz 4 UStG
        // Die Daten zur Bestimmung des Belegtyps sind sprechend: Belegtyp, Vorzeichen

        if (oMember.get_lProp("Fincancials", 0) > 0)
        {
          // For Fincancials types the fallback is Item384, regardless of the order type.
          invoiceTypeCode = DocumentCodeContentType.Item384; // Korrektur
        }
        else
        {
          // Order type 24 maps to Item386, order type 23 to Item325, and everything else to
          // Item380.
          if (oMember.get_lProp("OrderType", 0) == 24)
          {
            invoiceTypeCode = DocumentCodeContentType.Item386;
          }
          else if (oMember.get_lProp("OrderType", 0) == 23)
          {
						invoiceTypeCode = DocumentCodeContentType.Item325;
					}
          else
          {
						// andernfalls 
						invoiceTypeCode = DocumentCodeContentType.Item380;
					}
        }
      }

      // Replaces any earlier ExchangedDocument. The issue date is written as yyyyMMdd with format
      // "102".
      this.CrossIndustryDocumentType.ExchangedDocument = new ExchangedDocumentType
      {
        ID = new IDType { Value = oMember.get_sProp("OrderNumber", "") },
        Name = new TextType { Value = oMember.get_sProp("OrderTypeDesc", "") },
        TypeCode = new DocumentCodeType { Value = invoiceTypeCode },
        LanguageID = new IDType() { Value = ZUGFeRDHelper.sGetZUGFeRDLanguage(oMember.get_sProp("Language", "")) },
        IssueDateTime = new DateTimeType { Item = new DateTimeTypeDateTimeString { Value = dtOrderDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format = "102" } },
      };


      NoteType[] arrNote = null;
      // The header text is always the first note and the footer text the last. Each is present
      // only when non-empty.
      if (oMember.get_sProp("HeaderText", "").bIsNotNullOrEmpty())
      {
        if (arrNote == null)
          arrNote = new NoteType[1];
        arrNote[0] = new NoteType { Content = new TextType { Value = oMember.get_sProp("HeaderText", "") } };
      }

      if (oMember.get_sProp("FooterText", "").bIsNotNullOrEmpty())
      {
        if (arrNote == null)
        {
          arrNote = new NoteType[1];
        }
        else
        {
          // Grows the array only when the header note already took the first slot.
          Array.Resize(ref arrNote, arrNote.Length + 1);
        }

        arrNote[arrNote.GetUpperBound(0)] = new NoteType { Content = new TextType { Value = oMember.get_sProp("FooterText", "") } };
      }

      // Stays null when both texts are empty, so no IncludedNote is emitted.
      this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote = arrNote;
    }

    /// <summary>
    /// Creates the trade transaction, replacing any existing one, together with its delivery node.
    /// It then fills the ship-to party and the delivery date.
    /// </summary>
    private void mAddApplicableSupplyChainTradeDelivery(ClientInfo oClientInfo, DynamicObject oMember)
    {
      // Because this replaces SupplyChainTradeTransaction, it must run before every step that
      // writes agreement, settlement or line data.
      this.CrossIndustryDocumentType.SupplyChainTradeTransaction = new SupplyChainTradeTransactionType
      {
        ApplicableHeaderTradeDelivery = new HeaderTradeDeliveryType()
      };

      var SupplyChainTradeDelivery = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery;
      // The helper combines SAName1 and SAName2. A non-empty result means a separate shipping
      // address exists.
      string sName = ZUGFeRDHelper.sGetName(oMember.get_sProp("SAName1", ""), oMember.get_sProp("SAName2", ""));
      if (!string.IsNullOrEmpty(sName))
      {
        SupplyChainTradeDelivery.ShipToTradeParty = new TradePartyType { Name = new TextType { Value = sName } };
        // The "SA" prefix makes the address come from the SA... fields as well.
        this.mSetPostalTradeAddress(oClientInfo, SupplyChainTradeDelivery.ShipToTradeParty, oMember, "SA");
      }
      else
      {
        // Without a shipping name, the order's main name and address are used for the ship-to
        // party. With neither, no ship-to party is written.
        sName = ZUGFeRDHelper.sGetName(oMember.get_sProp("Name1", ""), oMember.get_sProp("Name2", ""));
        if (!string.IsNullOrEmpty(sName))
        {
          SupplyChainTradeDelivery.ShipToTradeParty = new TradePartyType { Name = new TextType { Value = sName } };
          this.mSetPostalTradeAddress(oClientInfo, SupplyChainTradeDelivery.ShipToTradeParty, oMember, "");
        }
      }

      DateTime dtDeliveryDate = oMember.get_dtProp("DeliveryDate", new DateTime(0));
      // Unset dates equal MinValue and leave out the delivery event.
      if (dtDeliveryDate > DateTime.MinValue)
      {
        var dateTimeType = new DateTimeType { Item = new DateTimeTypeDateTimeString() };
        dateTimeType.Item.SetDate(dtDeliveryDate);

        SupplyChainTradeDelivery.ActualDeliverySupplyChainEvent = new SupplyChainEventType { OccurrenceDateTime = dateTimeType };
      }
    }

    /// <summary>
    /// Writes the postal address from the order fields with the given prefix. It always creates
    /// PostalTradeAddress, even when every field is empty.
    /// </summary>
    private void mSetPostalTradeAddress(ClientInfo oClientInfo, TradePartyType oTradeParty, DynamicObject oMember, string sPrefix)
    {
      string sCity = oMember.get_sProp(sPrefix + "City", "");
      string sCountry = oMember.get_sProp(sPrefix + "Country", "");
      string sStreet = oMember.get_sProp(sPrefix + "Street", "");
      string sStreet2 = oMember.get_sProp(sPrefix + "Street2", "");
      string sPostalCode = oMember.get_sProp(sPrefix + "PostalCode", "");

      oTradeParty.PostalTradeAddress = new TradeAddressType();
      if (!string.IsNullOrEmpty(sCity))
      {
        oTradeParty.PostalTradeAddress.CityName = new TextType { Value = sCity };
      }

      if (!string.IsNullOrEmpty(sCountry))
      {
        // The country is tried first as a member name after upper-casing, so "de" matches the
        // member DE.
        if (Enum.TryParse(sCountry.ToUpper(), out CountryIDContentType oCountryCode))
        {
          oTradeParty.PostalTradeAddress.CountryID = new CountryIDType { Value = oCountryCode };
        }
        else
        {
          // Otherwise the country value is treated as a CountryID and its ISO2 code is read from
          // tdCountries and parsed. An unknown value leaves CountryID unset.
          string sISO = DataMethods.gsGetDBValue(oClientInfo, "CountryISO2", "tdCountries", "CountryID=" + Extensions.gs2Sql(sCountry), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (!string.IsNullOrEmpty(sISO))
          {
            if (Enum.TryParse(sISO.ToUpper(), out CountryIDContentType oISOCountryCode))
            {
              oTradeParty.PostalTradeAddress.CountryID = new CountryIDType { Value = oISOCountryCode };
            }
          }
        }
      }

      if (!string.IsNullOrEmpty(sStreet))
      {
        // Street goes to line one and Street2 to line two. Each is set only when non-empty.
        oTradeParty.PostalTradeAddress.LineOne = new TextType { Value = sStreet };
      }

      if (!string.IsNullOrEmpty(sStreet2))
      {
        oTradeParty.PostalTradeAddress.LineTwo = new TextType { Value = sStreet2 };
      }

      if (!string.IsNullOrEmpty(sPostalCode))
      {
        oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType { Value = sPostalCode };
      }
    }

    /// <summary>
    /// Fills the ship-to party from the SA-prefixed fields.
    /// </summary>
    private void mSetShipToTradeParty(ClientInfo oClientInfo, HeaderTradeDeliveryType oSupplyChainTradeDelivery, DynamicObject oMember)
    {
      this.mSetTradePartyAddress(oClientInfo, oSupplyChainTradeDelivery.ShipToTradeParty, oMember, "SA");
    }

    /// <summary>
    /// Fills the ultimate ship-to party from the PA-prefixed fields, which also triggers the
    /// InvoiceTo customer number lookup.
    /// </summary>
    private void mSetUltimateShipToTradeParty(ClientInfo oClientInfo, HeaderTradeDeliveryType oSupplyChainTradeDelivery, DynamicObject oMember)
    {
      this.mSetTradePartyAddress(oClientInfo, oSupplyChainTradeDelivery.UltimateShipToTradeParty, oMember, "PA");
    }


    /// <summary>
    /// Fills a party's ID, name, optional contact and address from order fields under a prefix. The
    /// prefix also decides where the ID comes from.
    /// </summary>
    private void mSetTradePartyAddress(ClientInfo oClientInfo, TradePartyType oTradeParty, DynamicObject oMember, string sPrefix)
    {
      if (oTradeParty == null)
        oTradeParty = new TradePartyType();
      // A null prefix is handled like the empty prefix, that is, as the order's own customer
      // fields.
      if (sPrefix == null)
      {
        sPrefix = string.Empty;
      }

      string sCustomerNumber = null;
      // "PA" uses the InvoiceTo customer's number, "SA" sets no ID, and the empty prefix or any
      // other value uses the order's CustomerNumber.
      switch (sPrefix)
      {
        case "PA":
          int lInvoiceTo = oMember.get_lProp("InvoiceTo", 0);
          if (lInvoiceTo != 0)
          {
            sCustomerNumber = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
          }
          break;
        case "SA":
          break;
        default:
          sCustomerNumber = oMember.get_sProp("CustomerNumber", "");
          break;
      }

      // An empty customer number leaves any existing ID untouched.
      if (!string.IsNullOrEmpty(sCustomerNumber))
      {
        oTradeParty.ID = new IDType { Value = sCustomerNumber };
      }
      string sName = ZUGFeRDHelper.sGetName(oMember.get_sProp(sPrefix + "Name1", ""), oMember.get_sProp(sPrefix + "Name2", ""));
      if (!string.IsNullOrEmpty(sName))
      {
        oTradeParty.Name = new TextType { Value = sName };
      }

      // A contact is added only for the empty prefix, that is the buyer, and only when the contact
      // record has a name.
      if (string.IsNullOrEmpty(sPrefix))
			{
				int lContactID = oMember.get_lProp("ContactID", 0);
				if (lContactID != 0)
				{
					var oTradeContact = new ZUGFeRDHelper.TradeContact(oClientInfo, lContactID);
					if (oTradeContact.ContactName.bIsNotNullOrEmpty())
						oTradeParty.DefinedTradeContact = mGetTradeContact(oTradeContact.ContactName, oTradeContact.Department, oTradeContact.EMail, oTradeContact.PhoneNr, oTradeContact.FaxNr);
				}
			}

      string sCity = oMember.get_sProp(sPrefix + "City", "");
      string sCountry = oMember.get_sProp(sPrefix + "Country", "");
      string sStreet = oMember.get_sProp(sPrefix + "Street", "");
      string sStreet2 = oMember.get_sProp(sPrefix + "Street2", "");
      string sPostalCode = oMember.get_sProp(sPrefix + "PostalCode", "");

      // The address node is created only when at least one address field is present, unlike
      // mSetPostalTradeAddress.
      if (sCity.bIsNotNullOrEmpty() || sCountry.bIsNotNullOrEmpty() || sStreet.bIsNotNullOrEmpty() || sStreet2.bIsNotNullOrEmpty() || sPostalCode.bIsNotNullOrEmpty())
      {
        oTradeParty.PostalTradeAddress = new TradeAddressType();
        if (!string.IsNullOrEmpty(sCity))
        {
          oTradeParty.PostalTradeAddress.CityName = new TextType { Value = sCity };
        }

        // The country must already be an exact member name. There is no upper-casing and no table
        // fallback here.
        if (!string.IsNullOrEmpty(sCountry) && Enum.TryParse(sCountry, out CountryIDContentType oCountryCode))
        {
          oTradeParty.PostalTradeAddress.CountryID = new CountryIDType { Value = oCountryCode };
        }

        if (!string.IsNullOrEmpty(sStreet))
        {
          oTradeParty.PostalTradeAddress.LineOne = new TextType { Value = sStreet };
        }

        if (!string.IsNullOrEmpty(sStreet2))
        {
          oTradeParty.PostalTradeAddress.LineTwo = new TextType { Value = sStreet2 };
        }

        if (!string.IsNullOrEmpty(sPostalCode))
        {
          oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType { Value = sPostalCode };
        }
      }
    }

    /// <summary>
    /// Builds a contact from up to five texts. It returns null when all are empty, so callers can
    /// assign the result directly.
    /// </summary>
    private TradeContactType mGetTradeContact(string sContactName, string sDepartmentName, string sEMail, string sPhoneNr, string sFaxNr)
    {
      if (!string.IsNullOrEmpty(sContactName) || !string.IsNullOrEmpty(sDepartmentName) || !string.IsNullOrEmpty(sEMail) || !string.IsNullOrEmpty(sPhoneNr) || !string.IsNullOrEmpty(sFaxNr))
      {
        TradeContactType tradeContactInfo = new TradeContactType();
        // The department name is used only when there is no person name, so a contact carries one
        // or the other.
        if (string.IsNullOrEmpty(sContactName))
        {
          if (!string.IsNullOrEmpty(sDepartmentName))
          {
            tradeContactInfo.DepartmentName = new TextType { Value = sDepartmentName };
          }
        }
        else
        {
          tradeContactInfo.PersonName = new TextType { Value = sContactName };
        }

        // E-mail, phone and fax are each emitted only when non-empty.
        if (!string.IsNullOrEmpty(sEMail))
        {
          tradeContactInfo.EmailURIUniversalCommunication = new UniversalCommunicationType { URIID = new IDType { Value = sEMail } };
        }

        if (!string.IsNullOrEmpty(sPhoneNr))
        {
          tradeContactInfo.TelephoneUniversalCommunication = new UniversalCommunicationType { CompleteNumber = new TextType { Value = sPhoneNr } };
        }

        if (!string.IsNullOrEmpty(sFaxNr))
        {
          tradeContactInfo.FaxUniversalCommunication = new UniversalCommunicationType { CompleteNumber = new TextType { Value = sFaxNr } };
        }

        return tradeContactInfo;
      }

      return null;
    }

    /// <summary>
    /// Fills the seller party from the company settings. Each field takes the division's value
    /// first and the main settings, read with division 0, second.
    /// </summary>
    private void mSetTradePartyFromGeneralProperties(ClientInfo oClientInfo, TradePartyType oTradeParty, int lDivisionNr)
    {
      DynamicObject oDivision = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, lDivisionNr);
      DynamicObject oMain = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, 0);
      // The tax number and the EU VAT number are read from the tdDivisions row and fall back to
      // the main settings.
      string sTaxNumber = DataMethods.gsGetDBValue(oClientInfo, "TaxNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (string.IsNullOrEmpty(sTaxNumber))
      {
        sTaxNumber = oMain.get_sProp("TaxNumber", "");
      }

      string sEuVatNumber = DataMethods.gsGetDBValue(oClientInfo, "EUVATNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (string.IsNullOrEmpty(sEuVatNumber))
      {
        sEuVatNumber = oMain.get_sProp("EUVATNumber", "");
      }

      string sStreet = oDivision.get_sProp("Street", "");
      if (string.IsNullOrEmpty(sStreet))
      {
        sStreet = oMain.get_sProp("Street", "");
      }

      string sCity = oDivision.get_sProp("City", "");
      if (string.IsNullOrEmpty(sCity))
      {
        sCity = oMain.get_sProp("City", "");
      }

      string sPostalCode = oDivision.get_sProp("PostalCode", "");
      if (string.IsNullOrEmpty(sPostalCode))
      {
        sPostalCode = oMain.get_sProp("PostalCode", "");
      }

      // The DUNS number comes only from the main settings and is never division-specific.
      string sGlobalID = oMain.get_sProp("DUNSNumber", "");
      if (!string.IsNullOrEmpty(sGlobalID))
      {
        oTradeParty.GlobalID = new IDType[1];
        oTradeParty.GlobalID[0] = new IDType { Value = sGlobalID, schemeID = "0060" };
      }

      string sDatabaseDesc = oDivision.get_sProp("DatabaseDesc", "");
      if (string.IsNullOrEmpty(sDatabaseDesc))
      {
        sDatabaseDesc = oMain.get_sProp("DatabaseDesc", "");
      }

      // DatabaseDesc becomes the seller name, and below also the contact's department name.
      if (!string.IsNullOrEmpty(sDatabaseDesc))
      {
        oTradeParty.Name = new TextType { Value = sDatabaseDesc };
      }

      string sEMail = oDivision.get_sProp("EMail", "");
      if (string.IsNullOrEmpty(sEMail))
      {
        sEMail = oMain.get_sProp("EMail", "");
      }

      string sPhoneNr = oDivision.get_sProp("PhoneNr", "");
      if (string.IsNullOrEmpty(sPhoneNr))
      {
        sPhoneNr = oMain.get_sProp("PhoneNr", "");
      }

      string sFaxNr = oDivision.get_sProp("FaxNr", "");
      if (string.IsNullOrEmpty(sFaxNr))
      {
        sFaxNr = oMain.get_sProp("FaxNr", "");
      }

      string sCountry = oDivision.get_sProp("Country", "");
      if (string.IsNullOrEmpty(sCountry))
      {
        sCountry = oMain.get_sProp("Country", "");
      }

      // Passing an empty contact name makes mGetTradeContact use DatabaseDesc as the department.
      oTradeParty.DefinedTradeContact = this.mGetTradeContact(string.Empty, sDatabaseDesc, sEMail, sPhoneNr, sFaxNr);
      // Street2 is not read for the seller, so only line one, city, postcode and country can
      // appear.
      if (!string.IsNullOrEmpty(sCity) || !string.IsNullOrEmpty(sCountry) || !string.IsNullOrEmpty(sStreet) || !string.IsNullOrEmpty(sPostalCode))
      {
        oTradeParty.PostalTradeAddress = new TradeAddressType();
        if (!string.IsNullOrEmpty(sCity))
          oTradeParty.PostalTradeAddress.CityName = new TextType { Value = sCity };

        if (!string.IsNullOrEmpty(sCountry) && Enum.TryParse(sCountry, out CountryIDContentType oCountryCode))
        {
          oTradeParty.PostalTradeAddress.CountryID = new CountryIDType { Value = oCountryCode };
        }

        if (!string.IsNullOrEmpty(sStreet))
          oTradeParty.PostalTradeAddress.LineOne = new TextType { Value = sStreet };
        if (!string.IsNullOrEmpty(sPostalCode))
          oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType { Value = sPostalCode };
      }

      // The VAT number is registered under scheme VA and the tax number under FC. Each is added
      // only when it passes the prefix test in mAddSpecifiedTaxRegistration.
      this.mAddSpecifiedTaxRegistration(oTradeParty, sEuVatNumber, ZUGFeRDEnums.wfTaxCodes.VA);
      this.mAddSpecifiedTaxRegistration(oTradeParty, sTaxNumber, ZUGFeRDEnums.wfTaxCodes.FC);
    }

    /// <summary>
    /// Appends one tax registration with the enum name as schemeID. Values that are too short or
    /// lack a letter prefix are skipped silently.
    /// </summary>
    private void mAddSpecifiedTaxRegistration(TradePartyType oTradeParty, string sTaxNumber, ZUGFeRDEnums.wfTaxCodes wfTaxCode)
    {
      // The value must be longer than 2 characters and start with two letters. "DE123" is added,
      // while "123/456" or "DE" are not.
      if (!string.IsNullOrEmpty(sTaxNumber) && sTaxNumber.Length > 2)
      {
        if (char.IsLetter(sTaxNumber[0]) && char.IsLetter(sTaxNumber[1]))
        {
          var oTaxRegistration = oTradeParty.SpecifiedTaxRegistration;
          if (oTaxRegistration == null)
          {
            oTaxRegistration = new TaxRegistrationType[1];
          }
          else
          {
            // Existing registrations are kept, and the new one goes into the added last slot.
            Array.Resize(ref oTaxRegistration, oTaxRegistration.Length + 1);
          }

          oTaxRegistration[oTaxRegistration.GetUpperBound(0)] = new TaxRegistrationType { ID = new IDType { Value = sTaxNumber, schemeID = wfTaxCode.ToString() } };
          oTradeParty.SpecifiedTaxRegistration = oTaxRegistration;
        }
      }
    }

    /// <summary>
    /// Builds the agreement with the seller from the company settings and the buyer from the order.
    /// It adds the referenced documents and then attaches the agreement to the transaction.
    /// </summary>
    private void mAddSupplyChainTradeAgreementType(ClientInfo oClientInfo, DynamicObject oMember)
    {
      HeaderTradeAgreementType supplyChainTradeAgreement = new HeaderTradeAgreementType
      {
        SellerTradeParty = new TradePartyType(),
        BuyerTradeParty = new TradePartyType(),
      };

      int lDivisionNr = oMember.get_lProp("DivisionNr", 0);
      mSetTradePartyFromGeneralProperties(oClientInfo, supplyChainTradeAgreement.SellerTradeParty, lDivisionNr);

      int lCustomerID = oMember.get_lProp("CustomerID", 0);
      // The ReferenceNumber stored on the order's customer record, when set, replaces the seller
      // ID.
      string sReferenceNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      if (!string.IsNullOrEmpty(sReferenceNumber))
      {
        supplyChainTradeAgreement.SellerTradeParty.ID = new IDType { Value = sReferenceNumber };
      }

      var buyerTradePartyType = supplyChainTradeAgreement.BuyerTradeParty;
      // The empty prefix gives the buyer the order's customer number, name, contact and address.
      this.mSetTradePartyAddress(oClientInfo, buyerTradePartyType, oMember, string.Empty);
      string sDUNS = DataMethods.gsGetDBValue(oClientInfo, "a.DUNSNumber", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID",
          "c.CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      // The customer's DUNS number from its address becomes the buyer's GlobalID with scheme
      // "0060".
      if (!string.IsNullOrEmpty(sDUNS))
      {
        buyerTradePartyType.GlobalID = new IDType[1];
        buyerTradePartyType.GlobalID[0] = new IDType { Value = sDUNS, schemeID = "0060" };
      }

      // The order's VAT number is registered for the buyer under VA, subject to the same prefix
      // test as for the seller.
      mAddSpecifiedTaxRegistration(buyerTradePartyType, oMember.get_sProp("VATNumber", ""), ZUGFeRDEnums.wfTaxCodes.VA);

      // The delivery node passed here was created by mAddApplicableSupplyChainTradeDelivery, which
      // must have run before.
      this.mAddReferencedDocuments(oClientInfo, this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery, supplyChainTradeAgreement, oMember);
      // Assigned last, so the agreement is attached only when it is complete.
      this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement = supplyChainTradeAgreement;
    }

    /// <summary>
    /// Fills the buyer order reference, the buyer reference and the order or contract references
    /// found through the order's positions.
    /// </summary>
    private void mAddReferencedDocuments(ClientInfo oClientInfo, HeaderTradeDeliveryType oSupplyChainTradeDelivery, HeaderTradeAgreementType oSupplyChainTradeAgreement, DynamicObject oMember)
    {
      string referenceText = oMember.get_sProp("ReferenceOrderNumber", "");
      // ReferenceText serves as the buyer order reference when ReferenceOrderNumber is blank.
      if (string.IsNullOrWhiteSpace(referenceText))
      {
        referenceText = oMember.get_sProp("ReferenceText", "");
      }
      if (!string.IsNullOrWhiteSpace(referenceText))
      {
        oSupplyChainTradeAgreement.BuyerOrderReferencedDocument = new ReferencedDocumentType { IssuerAssignedID = new IDType { Value = referenceText } };
      }

      string buyerReference = oMember.get_sProp("BuyerReference", "");
      // The buyer reference is taken from the order, then from the invoice-to customer, and
      // finally from the order's own customer.
      if (string.IsNullOrWhiteSpace(buyerReference))
      {
        // defined an invoicing customer?
        int lInvoiceTo = oMember.get_lProp("InvoiceTo", 0);
        if (lInvoiceTo > 0)
        {
          buyerReference = DataMethods.gsGetDBValue(oClientInfo, "BuyerReference", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }
      }
      if (string.IsNullOrWhiteSpace(buyerReference))
      {
        // defined an order customer?
        buyerReference = DataMethods.gsGetDBValue(oClientInfo, "BuyerReference", "tdCustomers", "CustomerID=" + oMember.get_lProp("CustomerID", 0).ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
      }

      if (!string.IsNullOrWhiteSpace(buyerReference))
      {
        oSupplyChainTradeAgreement.BuyerReference = new TextType { Value = buyerReference };
      }

      // .. "ContractReferencedDocument"            
      var myOrderID = oMember.get_lProp("OrderID", 0);
      var allReferencedOrderIDs = new HashSet<int>();
      // Collects into the set every order ID that the positions of this order reference.
      dorrador.TalsaLor.Sales.Orders.SalesOrderTools.GetReferenceOrdersFromAllPos(oClientInfo, myOrderID, allReferencedOrderIDs);

      if (allReferencedOrderIDs.Count > 0)
      {
        // The order's own ID is removed so that it never references itself.
        if (allReferencedOrderIDs.Contains(myOrderID))
        {
          // do not include myOrderID
          allReferencedOrderIDs.Remove(myOrderID);
        }

        if (allReferencedOrderIDs.Count > 0)
        {
          // The IN list is built from integer IDs only. Only referenced orders of type 2 or 4 are
          // loaded.
          var strFilter = "OrderType IN (2,4) AND OrderID IN (";
          strFilter += string.Join(",", allReferencedOrderIDs);
          strFilter += ")";

          var rs = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,OrderType,BookingDate", "tdSalesOrders", strFilter, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

          ReferencedDocumentType[] arrAdditionalReferencedDocument = null;
          while (!rs.EOF)
          {
            string strOrderNumber = rs.get_Item("OrderNumber").sValue;
            if (strOrderNumber.bIsNotNullOrEmpty())
            {
              int lOrderType = rs.get_Item("OrderType").lValue;
              // Type 2 fills the buyer order reference only when none was set from
              // ReferenceOrderNumber or ReferenceText, and type 4 fills the contract reference
              // only once. The first qualifying row of each type wins.
              if ((lOrderType == 2 && oSupplyChainTradeAgreement.BuyerOrderReferencedDocument == null) || (lOrderType == 4 && oSupplyChainTradeAgreement.ContractReferencedDocument == null))
              {
                // only documents not referenced yet
                switch (lOrderType)
                {
                  case 2:
                    // The referenced order's number and booking date, written as yyyyMMdd with
                    // format "102".
                    oSupplyChainTradeAgreement.BuyerOrderReferencedDocument = new ReferencedDocumentType { IssuerAssignedID = new IDType { Value = strOrderNumber }, FormattedIssueDateTime = new FormattedDateTimeType { DateTimeString = new FormattedDateTimeTypeDateTimeString { Value = rs.get_Item("BookingDate").dtValue.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format = "102" } } };
                    break;

                  case 4:
                    oSupplyChainTradeAgreement.ContractReferencedDocument = new ReferencedDocumentType { IssuerAssignedID = new IDType { Value = strOrderNumber }, FormattedIssueDateTime = new FormattedDateTimeType { DateTimeString = new FormattedDateTimeTypeDateTimeString { Value = rs.get_Item("BookingDate").dtValue.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format = "102" } } };
                    break;
                }
              }
            }

            rs.MoveNext();
          }

          oSupplyChainTradeAgreement.AdditionalReferencedDocument = arrAdditionalReferencedDocument;
        }
      }
    }

    /// <summary>
    /// Loads a document from an XML file. The constructor does not chain to this(), so mlSchema
    /// stays 1 and the ID and name caches start empty.
    /// </summary>
    public Document(string sFileName)
    {
      // StreamReader detects a byte order mark and otherwise reads UTF-8. The file is closed when
      // the block ends.
      using (TextReader oTextReader = new StreamReader(sFileName))
      {
        this.mDocument = this.mSerializer.Deserialize(oTextReader) as CrossIndustryInvoiceType;
      }
    }

    /// <summary>
    /// Deserializes from the stream's current position. The stream is not disposed, so the caller
    /// keeps ownership.
    /// </summary>
    public Document(MemoryStream ms)
    {
      this.mDocument = this.mSerializer.Deserialize(ms) as CrossIndustryInvoiceType;
    }

    public Document(string sContent, Encoding textEncoding)
    {
      // A null encoding means UTF-8 is used to turn the text back into bytes.
      if (textEncoding == null)
      {
        textEncoding = System.Text.Encoding.UTF8;
      }

      using (MemoryStream oMemoryStream = new MemoryStream(textEncoding.GetBytes(sContent)))
        this.mDocument = this.mSerializer.Deserialize(oMemoryStream) as CrossIndustryInvoiceType;
    }

    /// <summary>
    /// Deserializes from raw bytes, and the XML's own declaration decides how they are decoded.
    /// </summary>
    public Document(byte[] asContent)
    {
      using (MemoryStream oMemoryStream = new MemoryStream(asContent))
        this.mDocument = this.mSerializer.Deserialize(oMemoryStream) as CrossIndustryInvoiceType;
    }

    /// <summary>
    /// Serializes into the file, overwriting it, with the fixed prefixes. It returns true whenever
    /// no exception occurs, and errors propagate to the caller.
    /// </summary>
    public bool bWrite(string sFileName)
    {
      using (TextWriter oTextWriter = new StreamWriter(sFileName))
        this.mSerializer.Serialize(oTextWriter, this.mDocument, this.XmlSerializerNamespaces);

      return true;
    }

    /// <summary>
    /// Serializes indented XML into memory and returns it decoded as UTF-8 text. The prefixes are
    /// the same as in bWrite.
    /// </summary>
    public string sGetContent()
    {
      using (MemoryStream oMemoryStream = new MemoryStream())
      {
        using (XmlTextWriter oSerializedDocument = new XmlTextWriter(oMemoryStream, Encoding.UTF8))
        {
          oSerializedDocument.Formatting = Formatting.Indented;
          this.mSerializer.Serialize(oSerializedDocument, this.mDocument, this.XmlSerializerNamespaces);
          // The bytes are read while the writer is still open. BaseStream is the MemoryStream
          // passed in above.
          return Encoding.UTF8.GetString(((MemoryStream)oSerializedDocument.BaseStream).ToArray());
        }
      }
    }

    /// <summary>
    /// Returns the cached seller ID list, which holds one entry when the seller has a non-empty ID
    /// and none otherwise.
    /// </summary>
    public List<string> GetSellerTradePartyIds()
    {
      if (this.mSupplierIds == null)
      {
        this.mSupplierIds = new List<string>();
        var id = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.ID;
        if (id != null && !string.IsNullOrEmpty(id.Value))
        {
          this.mSupplierIds.Add(id.Value);
        }
      }

      return this.mSupplierIds;
    }

    /// <summary>
    /// Same caching as for the seller. It holds the buyer's ID when non-empty.
    /// </summary>
    public List<string> GetBuyerTradePartyIds()
    {
      if (this.mCustomerIds == null)
      {
        this.mCustomerIds = new List<string>();
        var id = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.ID;
        if (id != null && !string.IsNullOrEmpty(id.Value))
        {
          this.mCustomerIds.Add(id.Value);
        }
      }

      return this.mCustomerIds;
    }

    /// <summary>
    /// The seller party's Name node must exist, because only its Value is checked for emptiness.
    /// </summary>
    public List<string> GetSellerTradePartyNames()
    {
      if (this.mSupplierNames == null)
      {
        this.mSupplierNames = new List<string>();
        if (!string.IsNullOrEmpty(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.Name.Value))
        {
          this.mSupplierNames.Add(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.Name.Value);
        }
      }

      return this.mSupplierNames;
    }

    /// <summary>
    /// As for the seller names, the buyer's Name node must exist.
    /// </summary>
    public List<string> GetBuyerTradePartyNames()
    {
      if (this.mCustomerNames == null)
      {
        this.mCustomerNames = new List<string>();
        if (!string.IsNullOrEmpty(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.Name.Value))
        {
          this.mCustomerNames.Add(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.Name.Value);
        }
      }

      return this.mCustomerNames;
    }

    /// <summary>
    /// Gives lGetSupplierId and lGetTradePartyId the seller party without copying it.
    /// </summary>
    internal TradePartyType GetSellerTradeParty()
    {
      return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty;
    }

    /// <summary>
    /// The buyer counterpart of GetSellerTradeParty, returned as the same object.
    /// </summary>
    internal TradePartyType GetBuyerTradeParty()
    {
      return this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty;
    }

    /// <summary>
    /// Finds the customer in three tiers: the buyer ID against CustomerNumber, then debtor IBANs
    /// against tdBankData, then the buyer name against address Name1. The first positive result
    /// wins.
    /// </summary>
    public int lGetCustomerId(ClientInfo oClientinfo)
    {
      var sTable = "tdCustomers";
      var ids = GetBuyerTradePartyIds();
      int res = 0;

      foreach (var id in ids)
      {
        // Blank IDs are skipped rather than looked up.
        if (!string.IsNullOrWhiteSpace(id))
        {
          res = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "CustomerNumber=" + Extensions.gs2Sql(id), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (res > 0)
          {
            return res;
          }
        }
      }

      // second try:
      sTable = "tdBankData";
      // Second tier: only payment means that carry a debtor IBAN are tried, in document order.
      var paymentMeans = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
      if (paymentMeans != null)
      {
        foreach (var paymentMean in paymentMeans)
        {
          if (paymentMean.PayerPartyDebtorFinancialAccount == null || paymentMean.PayerPartyDebtorFinancialAccount.IBANID == null)
            continue;

          string iBan = paymentMean.PayerPartyDebtorFinancialAccount.IBANID.Value;

          // The helper builds the WHERE clause for the IBAN. Only its customer ID result is used.
          res = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, ZUGFeRDHelper.msGetScanBankDataClause(iBan), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (res > 0)
          {
            return res;
          }
        }
      }

      // last chance:
      sTable = "tdAddresses a inner join tdCustomers c on a.AddressID=c.AddressID";
      var names = GetBuyerTradePartyNames();
      foreach (var name in names)
      {
        if (!string.IsNullOrWhiteSpace(name))
        {
          // Last tier: an exact match of the buyer name against the address Name1.
          res = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "Name1=" + Extensions.gs2Sql(name), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
          if (res > 0)
          {
            return res;
          }
        }
      }

      // Holds the last lookup result, which is 0 when nothing matched and the lookups return their
      // default 0.
      return res;
    }

    /// <summary>
    /// Finds the supplier by trying identifiers in a fixed order, from tax registrations down to a
    /// previous import of the same invoice number. The first positive match returns immediately.
    /// </summary>
    public int lGetSupplierId(ClientInfo oClientinfo)
    {
      int lSupplierID = 0;

      //== first match TaxNumbers
      TradePartyType myTradeParty = this.GetSellerTradeParty();
      // A seller without tax registrations goes straight to the IBAN step.
      TaxRegistrationType[] taxRegistrationTypes = myTradeParty.SpecifiedTaxRegistration;
      if (taxRegistrationTypes != null)
      {
        foreach (var taxRegistrationType in taxRegistrationTypes)
				{
					IDType oID = taxRegistrationType.ID;
					if (oID != null)
					{
						if (!string.IsNullOrEmpty(oID.schemeID) && !string.IsNullOrEmpty(oID.Value))
						{
							// VA matches EUVATNumber and FC matches TaxNumber, while other schemes
							// are ignored. This step does not filter out inactive suppliers.
							switch (oID.schemeID)
							{
								case "VA":
									lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers", "EUVATNumber=" + Extensions.gs2Sql(oID.Value), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
									break;

								case "FC":
									lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers", "TaxNumber=" + Extensions.gs2Sql(oID.Value), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
									break;

								default:

									break;
							}

							// Tested after each registration, so an earlier registration that
							// matched wins over later ones.
							if (lSupplierID > 0)
							{
								return lSupplierID;
							}
						}
					}
                }
            }
            
            // by IBAN
            TradeSettlementPaymentMeansType[] tradePaymentMeans = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
            // The IBAN step only counts active suppliers and uses the creditor accounts of the
            // payment means.
            if (tradePaymentMeans != null) {
                foreach (TradeSettlementPaymentMeansType oType in tradePaymentMeans) {
                    if (oType.PayeePartyCreditorFinancialAccount != null) {
                        string iBan = string.Empty;
						if (oType.PayeePartyCreditorFinancialAccount.IBANID != null)
						{
							iBan = oType.PayeePartyCreditorFinancialAccount.IBANID.Value;
							// The helper's IBAN clause is combined with s.InActive=0 through
							// gsClauseAnd.
							lSupplierID = DataMethods.glGetDBValue(oClientinfo, "s.SupplierID", "tdBankDataS INNER JOIN tdSuppliers s ON s.SupplierID=tdBankDataS.SupplierID", Extensions.gsClauseAnd(ZUGFeRDHelper.msGetScanBankDataClause(iBan), "s.InActive=0"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
							if (lSupplierID > 0)
							{
								return lSupplierID;
							}
						}
					}
				}
			}

            // by OrderTaker
            var buyerTradePartyIds = GetBuyerTradePartyIds();
            // The buyer ID is tried as the supplier's ReferenceNumber. It is accepted only when
            // exactly one active supplier matches.
            foreach (var orderTakerId in buyerTradePartyIds)
      			{
			    			if (!string.IsNullOrWhiteSpace(orderTakerId))
				    		{
					    		var rs = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", Extensions.gs2Sql(orderTakerId) + "=ReferenceNumber AND InActive=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						    	// Ambiguous matches with more than one record are skipped rather
						    	// than guessed.
						    	if (!rs.EOF && rs.RecordCount == 1)
							    {
								    lSupplierID = rs[0].lValue;
								    if (lSupplierID > 0)
									    return lSupplierID;
							    }
						    }
					    }

					    var sellerTradePartyIds = GetSellerTradePartyIds();
					    foreach (var sellerId in sellerTradePartyIds) {
						    if (!string.IsNullOrWhiteSpace(sellerId)) {
							    // The seller ID may equal either ReferenceNumber or
							    // SupplierNumber. Again only a unique active supplier is accepted.
							    var rs = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", Extensions.gs2Sql(sellerId) + " IN (ReferenceNumber,SupplierNumber) AND InActive=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
							    if (!rs.EOF && rs.RecordCount == 1) {
								    lSupplierID = rs[0].lValue;
								    if (lSupplierID > 0) {
									    return lSupplierID;
								    }
							    }
						    }
					    }

					    string sTable = "tdAddresses a inner join tdSuppliers s on a.AddressID=s.AddressID";
					    // last chance:
					    var sellerNames = GetSellerTradePartyNames();
					    foreach (var name in sellerNames) {
						    if (!string.IsNullOrWhiteSpace(name)) {
							    // The name matches either "Name1 Name2" or a single name. With
							    // Name1 "A" and Name2 "B", both "A B" and "A" match, and with
							    // Name2 NULL, "A" matches.
							    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, "s.InActive=0 AND (coalesce(a.Name1 + ' ' + a.Name2,a.Name1,a.Name2)=" + Extensions.gs2Sql(name) + " OR ISNULL(a.Name1,a.Name2)=" + Extensions.gs2Sql(name) + ")", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
							    if (lSupplierID > 0) {
								    return lSupplierID;
							    }
						    }
					    }

					    foreach (var referenceId in sellerTradePartyIds) {
						    if (!string.IsNullOrWhiteSpace(referenceId)) {
							    // Retries the seller IDs through the address join without
							    // requiring a unique match, so the first value the query returns
							    // is taken.
							    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, Extensions.gs2Sql(referenceId) + " IN (ReferenceNumber,SupplierNumber) AND s.InActive=0", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
							    if (lSupplierID > 0) {
								    return lSupplierID;
							    }
						    }
					    }

					    // Final fallback: the purchase order recorded for this invoice number in
					    // tdZUGFeRDImport. The invoice number is quoted through gs2Sql with 255.
					    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "p.SupplierID", "tdZUGFeRDImport i inner join tdPurchaseOrders p on p.OrderID=i.OrderID", "i.ZugferdInvoiceNumber=" + Extensions.gs2Sql(GetInvoiceNumber(), 255), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
					    // Returns that lookup's result directly, 0 when no import record matches.
					    return lSupplierID;
				    }

				   
				    /// <summary>
				    /// There are no null checks, so ExchangedDocument and its ID must exist.
				    /// </summary>
				    public string GetInvoiceNumber()
				    {
					    return this.mDocument.ExchangedDocument.ID.Value;
				    }
            
    /// <summary>
    /// Creates and saves a purchase order from the document. It maps the header dates, payment
    /// conditions, currency, parties and reference order, then the line items, header allowances
    /// and charges, and logistics charges. Lines whose tax does not match are collected into a
    /// warning memo.
    /// </summary>
    public int lCreateOrder(ClientInfo oClientInfo, int lSupplier, int lOrderType)
    {
      var purchaseOrder = TalsaLor.Purchase.Orders.PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, lOrderType, "", lSupplier, false);
      // The Fincancials value of the purchase order type decides whether billed quantities are
      // negated below.
      int Fincancials = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdPurchaseOrderTypes", "OrderType=" + lOrderType.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
      bool bNegative = Fincancials > 0;

      // Passed by ref to each position creation call and stored in a client value at the end.
      int errres = 0;
      // Collects the numbers of positions whose tax check fails.
      var sDocNumbers = new List<string>();

      if (this.mDocument.ExchangedDocument.ID != null) {
        // The invoice number becomes the purchase order's reference order number.
        purchaseOrder.oMember.set_Prop("ReferenceOrderNumber", this.mDocument.ExchangedDocument.ID.Value);
      }

      if (this.mDocument.ExchangedDocument.LanguageID != null) {
        purchaseOrder.oMember.set_Prop("Language", ZUGFeRDHelper.sConvertZUGFeRDLanguage(this.mDocument.ExchangedDocument.LanguageID.Value));
      }

      // All document-level notes are combined by the extension into the header text.
      purchaseOrder.oMember.set_Prop("HeaderText", this.mDocument.ExchangedDocument.sGetIncludedNote());

      if (this.mDocument.ExchangedDocumentContext != null) {
        if (this.mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter != null && this.mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.ID != null)
          purchaseOrder.oMember.set_Prop("ReferenceText", this.mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.ID.Value);
      }

      // The property getters return MinValue for absent dates. Buyer order and due dates then take
      // the invoice date, while the delivery date may stay MinValue.
      var invoiceDate = this.InvoiceDate;
      var buyerOrderDate = this.BuyerOrderDate;
      var deliveryDate = this.DeliveryDate;
      var dueDate = this.DueDate;

      if (buyerOrderDate == DateTime.MinValue) {
        buyerOrderDate = invoiceDate;
      }

      if (dueDate == DateTime.MinValue) {
        dueDate = invoiceDate;
      }

      purchaseOrder.oMember.set_Prop("OrderDate", invoiceDate);
      purchaseOrder.oMember.set_Prop("BookingDate", buyerOrderDate);
      purchaseOrder.oMember.set_Prop("DeliveryDate", deliveryDate);
      purchaseOrder.oMember.set_Prop("ValutaDate", dueDate);

      // ZUGFeRDOrderDateSource 1 moves the invoice date to SupplierDate, and 2 moves it to
      // BookingDate. Both use the client's booking date as OrderDate, and other values keep the
      // mapping above.
      int dtSource = GeneralProperties.glGetGeneralProperty(oClientInfo, "ZUGFeRDOrderDateSource", null, 0, 0);
      if (dtSource == 1) {
        purchaseOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
        purchaseOrder.oMember.set_Prop("SupplierDate", invoiceDate);
      } else if (dtSource == 2) {
        purchaseOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
        purchaseOrder.oMember.set_Prop("BookingDate", invoiceDate);
      }

      ZUGFeRDHelper.PaymentConditions paymentConditions = null;

      // Conditions stored by lGetTradePartyId take precedence. Only when none are stored are they
      // rebuilt from the supplier's default condition.
      string sPaymentConditions = ClientValues.gsGetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", "");
      if (sPaymentConditions.bIsNotNullOrEmpty()) {
        paymentConditions = ZUGFeRDHelper.PaymentConditions.GetInstance(oClientInfo, sPaymentConditions);
      }

      if (paymentConditions == null) {
        int lSupplierPaymentConditions = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplier.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
        paymentConditions = this.GetPaymentConditions(oClientInfo, lSupplierPaymentConditions);
      }

      if (paymentConditions != null && paymentConditions.Conditions.Count > 0) {
        bool bDefault = true;
        HashSet<int> pcIds = new HashSet<int>();

        // Each non-zero condition ID is applied once. A condition that gbSetPaymentCondition
        // rejects is still recorded and is not retried.
        foreach (ZUGFeRDHelper.PaymentCondition condition in paymentConditions.Conditions) {
          // each condition only once
          if (condition.lConditionID != 0 && !pcIds.Contains(condition.lConditionID))
          {
            pcIds.Add(condition.lConditionID);

            var oPayment = new TalsaLor.Purchase.Orders.PurchaseOrderPayment();
            if (oPayment.gbSetPaymentCondition(oClientInfo, condition.lConditionID)) {
              // The first accepted condition clears the payments created with the order and
              // becomes the default one.
              if (bDefault) {
                purchaseOrder.Payments.bClear();
                oPayment.oMember.set_Prop("IsDefault", -1);
                bDefault = false;
              }

              if (condition.dtValutaDate > DateTime.MinValue) {
                // A valuta date that differs from the invoice date is stored as a fixed date.
                if (condition.dtValutaDate != invoiceDate) {
                  oPayment.oMember.set_Prop("IsFixedDate", -1);
                }
                oPayment.oMember.set_Prop("ValutaDate", condition.dtValutaDate);
              }

              // Only a positive sum is copied, so zero or negative sums leave the payment's own
              // amount.
              if (condition.cPaymentSum > 0) {
                oPayment.oMember.set_Prop("PaymentSum", condition.cPaymentSum);
              }


              // The condition text is copied unless the helper assigned it from a payment
              // condition.
              if (condition.lAssigned != (int)ZUGFeRDEnums.wfBankDataAssigned.PaymentCondition) {
                oPayment.oMember.set_Prop("ConditionDesc", condition.sConditionDesc);
              }

              purchaseOrder.Payments.bAdd(oPayment, -1);
            }
          }
        }
      }


      var sCurr = this.CurrUnit;
      // The document's currency is used only when tdCurrencies knows it. Otherwise the order keeps
      // its default currency.
      if (!string.IsNullOrEmpty(sCurr) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurr.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
        purchaseOrder.oMember.set_Prop("CurrUnit", sCurr);
      }

      CrossIndustryInvoiceType cid = this.mDocument;
      SupplyChainTradeTransactionType sct = cid.SupplyChainTradeTransaction;

      HeaderTradeAgreementType headerTradeAgreement = sct.ApplicableHeaderTradeAgreement;
      // seller trade party
      TradePartyType sellerTradeParty = headerTradeAgreement.SellerTradeParty;
      if (sellerTradeParty != null) {
        // The seller party is mapped onto the order's main party fields, which use the empty
        // prefix.
        ZUGFeRDImport.mSetTradeParty(purchaseOrder.oMember, sellerTradeParty, string.Empty);

        if (sellerTradeParty.SpecifiedTaxRegistration != null) {
          foreach (var specifiedTaxRegistration in sellerTradeParty.SpecifiedTaxRegistration)
          {
            // Only VA registrations are used, and only values shorter than 16 characters are
            // copied to VATNumber.
            switch (specifiedTaxRegistration.ID.schemeID) {
              case "VA":
                string sVATNumber = specifiedTaxRegistration.ID.Value;
                if (!string.IsNullOrEmpty(sVATNumber) && sVATNumber.Length < 16) {
                  purchaseOrder.oMember.set_Prop("VATNumber", sVATNumber);
                }
                break;
            }
          }
        }
      }

      TradePartyType ShipToTradeParty = sct.ApplicableHeaderTradeDelivery.ShipToTradeParty;
      if (ShipToTradeParty != null) {
        // The ship-to party fills the SA fields and the ultimate ship-to party fills the PA
        // fields.
        ZUGFeRDImport.mSetTradeParty(purchaseOrder.oMember, ShipToTradeParty, "SA");
      }

      TradePartyType UltimateShipToTradeParty = sct.ApplicableHeaderTradeDelivery.UltimateShipToTradeParty;
      if (UltimateShipToTradeParty != null) {
        ZUGFeRDImport.mSetTradeParty(purchaseOrder.oMember, UltimateShipToTradeParty, "PA");
      }

      // A reference order stored by lGetTradePartyId wins. A stored 0 makes the helper search by
      // order type, transaction and supplier.
      int lReferenceOrderID = ClientValues.glGetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID", 0);
      if (lReferenceOrderID == 0) {
        lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, purchaseOrder.oMember.get_lProp("OrderType", 0), this.mDocument.SupplyChainTradeTransaction, lSupplier);
      }

      if (lReferenceOrderID > 0) {
        purchaseOrder.oMember.set_Prop("ReferenceOrderID", lReferenceOrderID);
        // The purchase order inherits the project of the reference order, and with
        // SalesSetProjectAttributes set, also its attributes.
        var iProjectID = DataMethods.glGetDBValue(oClientInfo, "ProjectID", "tdPurchaseOrders", "OrderID=" + lReferenceOrderID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

        if (iProjectID > 0) {
          purchaseOrder.oMember.set_Prop("ProjectID", iProjectID);
          if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes", false, 0, 0)) {
            dorrador.TalsaLor.Purchase.Orders.PurchaseOrderMethods.gbSetProjectAttributes(oClientInfo, purchaseOrder);
          }
        }
      }

      // positions
      int lPosIndex = 0;

      // Working copy of the header allowances and charges. Entries matched to a line are removed
      // so that each is used once, and what remains is created after the lines. It is filled only
      // when the document has line items.
      List<TradeAllowanceChargeType> styGeneralAllowanceCharges = new List<TradeAllowanceChargeType>();
      // Running total of the summable line totals plus the header amounts already applied. Later
      // header entries are matched against it.
      decimal cSumLinePrice = default(decimal);

      if (this.mDocument.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null) {
        if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge != null) {
          styGeneralAllowanceCharges = new List<TradeAllowanceChargeType>(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge);
        }

        foreach (var includedSupplyChainTradeLineItem in this.mDocument.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem) {
          TradeProductType specifiedTradeProduct = includedSupplyChainTradeLineItem.SpecifiedTradeProduct;
          int lPos = 0;
          int lPosType = 0;
          // Resolves the product and returns the position type and a position number through the
          // ref parameters.
          int productId = ZUGFeRDHelper.lGetProductId(oClientInfo, specifiedTradeProduct, ZUGFeRDEnums.wfOrderType.Purchase, lSupplier, ref lPosType, ref lPos);

          // When creation fails, the item is skipped and lPosIndex is not advanced, so the next
          // item reuses that index.
          if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, purchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, productId, lPosType, ref errres))
            continue;

          var purchaseOrderPos = purchaseOrder.Positions.get_oItem(lPosIndex);
          lPosIndex++;

          ZUGFeRDImport.mSetMainPosProperty(oClientInfo, ZUGFeRDEnums.wfOrderType.Purchase, purchaseOrderPos.oMember, lReferenceOrderID, productId);
          // The line's note text becomes PosText unless it merely repeats Name1 or Name2.
          string sMemo = includedSupplyChainTradeLineItem.AssociatedDocumentLineDocument.sGetTotalContent();
          if (sMemo.bIsNotNullOrEmpty()) {
            if (purchaseOrderPos.oMember.get_sProp("Name2", "") != sMemo && purchaseOrderPos.oMember.get_sProp("Name1", "") != sMemo) {
              purchaseOrderPos.oMember.set_Prop("PosText", sMemo);
            }
          }

          if (lPosType == (int)ZUGFeRDEnums.wfOrderPosType.Text) {
            purchaseOrderPos.oMember.set_Prop("PosNumber", string.Empty);

            // For text positions, a memo of at most 50 characters without '<' moves into Name1.
            // Longer or markup-like memos stay in PosText.
            if (sMemo.Length <= 50 && !sMemo.Contains("<")) {
              purchaseOrderPos.oMember.set_Prop("Name1", sMemo);
              purchaseOrderPos.oMember.set_Prop("PosText", string.Empty);
            }
          } else {
            // The discount is reset first, because it is recomputed from gross and net prices
            // further down.
            purchaseOrderPos.oMember.set_Prop("Discount", 0);
            purchaseOrderPos.oMember.set_Prop("Name1", specifiedTradeProduct.Name.Value);
            if (includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.BilledQuantity != null) {
              string sUnit = includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.BilledQuantity.unitCode;
              sUnit = ZUGFeRDHelper.QuantityCodes.sGetUnitFromQuantityUnitCode(sUnit);
              if (!string.IsNullOrEmpty(sUnit)) {
                // The unit from the billed quantity code is used only when the resolved product
                // did not already set one.
                if (string.IsNullOrEmpty(purchaseOrderPos.oMember.get_sProp("Unit", ""))) {
                  purchaseOrderPos.oMember.set_Prop("Unit", sUnit);
                }
              }
            }

            decimal cQuantity = default(decimal);
            if (includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.BilledQuantity != null)
            {
              cQuantity = includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.BilledQuantity.Value;
              // For Fincancials purchase types the imported quantity is negated.
              if (bNegative) cQuantity = -cQuantity;
            }

            decimal cGrossPrice = default(decimal);
            if (includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice != null && includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice.ChargeAmount != null)
            {
              cGrossPrice = includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice.ChargeAmount.Value;
            }


            decimal cNetPrice = default(decimal);
            if (includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice != null && includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice.ChargeAmount != null)
            {
              cNetPrice = includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice.ChargeAmount.Value;
            }

            decimal zLineTotalAmount = default(decimal);
            if (includedSupplyChainTradeLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null && includedSupplyChainTradeLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount != null)
            {
              zLineTotalAmount = includedSupplyChainTradeLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
            }

            // The gross price is set here. The discount that turns it into the net price is
            // derived below.
            ZUGFeRDImport.mSetPosPrice(oClientInfo, purchaseOrderPos.oMember, cGrossPrice, cQuantity);
            if (specifiedTradeProduct.IncludedReferencedProduct != null)
            {
              ZUGFeRDImport.mCreateVariants(oClientInfo, purchaseOrderPos, specifiedTradeProduct.IncludedReferencedProduct, productId, lSupplier, lPos);
            }

            if (includedSupplyChainTradeLineItem.SpecifiedLineTradeSettlement.ApplicableTradeTax != null)
            {
              if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, includedSupplyChainTradeLineItem.SpecifiedLineTradeSettlement.ApplicableTradeTax, purchaseOrderPos.oMember.get_lProp("TaxKey", 0))) {
                sDocNumbers.Add(purchaseOrderPos.oMember.get_sProp("PosNumber", ""));
              }
            }

            bool bIsSummable = false;
            // Only RealEstate and Product positions count as summable: they get a delivery date
            // and add to cSumLinePrice. Partlist and other types do not.
            if (lPosType == (int)ZUGFeRDEnums.wfOrderPosType.RealEstate || lPosType == (int)ZUGFeRDEnums.wfOrderPosType.Product) {
              bIsSummable = true;
              DateTime dtDeliveryDate = DateTime.MinValue;
              // The line's delivery note date is preferred and the delivery event is the fallback,
              // as in the DeliveryDate property.
              if (includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument != null && includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime != null) {
                dtDeliveryDate = includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
              }

              if (dtDeliveryDate == DateTime.MinValue)
              {
                if (includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent != null && includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null) {
                  dtDeliveryDate = includedSupplyChainTradeLineItem.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.Item.dtGetDate();
                }
              }

              if (dtDeliveryDate > DateTime.MinValue) {
                purchaseOrderPos.oMember.set_Prop("DeliveryDate", dtDeliveryDate);
              }

              // The emitted line total, not quantity times price, is what the header allowances
              // are matched against.
              cSumLinePrice += zLineTotalAmount;
            }

            var priceType = includedSupplyChainTradeLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice;
            if (priceType != null) {
              decimal cPriceUnit = default(decimal);
              if (priceType.BasisQuantity != null) {
                cPriceUnit = priceType.BasisQuantity.Value;
              }

              // A missing or zero basis quantity becomes a price unit of 1.
              if (cPriceUnit == 0) cPriceUnit = 1;
              purchaseOrderPos.oMember.set_Prop("PriceUnit", cPriceUnit);

              if (bIsSummable)
              {
                // The discount is rebuilt from the prices: a gross of 80 with a net of 72 gives
                // 100 × (1 − 0.9) = 10. Identical prices or a zero gross price give no discount.
                if (cGrossPrice != cNetPrice && cGrossPrice != 0) {
                  decimal cDiscount = DataTypeFunctions.gcCCur(100 * (1 - (cNetPrice / cGrossPrice)));
                  if (cDiscount != 0) {
                    purchaseOrderPos.oMember.set_Prop("Discount", cDiscount);
                  }
                }
              }

            }

            int lMax = styGeneralAllowanceCharges.Count;
            // After each line, at most one header entry is placed right behind it: the first whose
            // basis equals either the running total or this line's own total.
            for (int i = 0; i < lMax; i++) {
              var speSpecifiedTradeAllowanceCharge = styGeneralAllowanceCharges[i];
              decimal cBasisAmount = default(decimal);
              if (speSpecifiedTradeAllowanceCharge.BasisAmount != null)
              {
                cBasisAmount = speSpecifiedTradeAllowanceCharge.BasisAmount.Value;
              }

              if (cBasisAmount == cSumLinePrice || cBasisAmount == zLineTotalAmount) {
                // If the Sum position cannot be created, the next entry is tried and this one
                // stays in the list.
                if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, purchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, (int)ZUGFeRDEnums.wfOrderPosType.Sum, ref errres))
                  continue;

                purchaseOrderPos = purchaseOrder.Positions.get_oItem(lPosIndex);
                lPosIndex++;

                decimal cDiscountAmount = speSpecifiedTradeAllowanceCharge.ActualAmount.Value;
                bool bIsCharge = false;
                if (speSpecifiedTradeAllowanceCharge.ChargeIndicator != null) {
                  bIsCharge = speSpecifiedTradeAllowanceCharge.ChargeIndicator.Item;
                }

                if (bIsCharge) {
                  purchaseOrderPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
                } else {
                  // Allowances are entered as negative amounts and charges as positive ones, and
                  // the running total includes them. Lines of 100 and 50 with an allowance of 15
                  // on a basis of 150 leave a running total of 135.
                  cDiscountAmount *= -1;
                }

                cSumLinePrice += cDiscountAmount;
                if (speSpecifiedTradeAllowanceCharge.Reason != null) purchaseOrderPos.oMember.set_Prop("name1", speSpecifiedTradeAllowanceCharge.Reason.Value);
                ZUGFeRDImport.mSetPosPrice(oClientInfo, purchaseOrderPos.oMember, cDiscountAmount, 1);

                decimal cPercent = default(decimal);
                if (speSpecifiedTradeAllowanceCharge.CalculationPercent != null) cPercent = speSpecifiedTradeAllowanceCharge.CalculationPercent.Value;
                purchaseOrderPos.oMember.set_Prop("Discount", cPercent);
                // A basis equal to this line's total marks a position-level discount, and
                // otherwise a discount on all previous positions. If both totals match, position
                // level wins.
                if (cBasisAmount == zLineTotalAmount) {
                  purchaseOrderPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.Pos);
                } else {
                  purchaseOrderPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.All);
                }

                // no longer using the charge or allowance
                styGeneralAllowanceCharges.RemoveAt(i);
                break;
              }
            }
          }
        }
      }

      //== Create remaining general allowance charge positions
      bool bSumCreated = false;
      // Entries never matched to a line are created now. Entries with a zero amount are skipped.
      foreach (var speSpecifiedTradeAllowanceCharge in styGeneralAllowanceCharges) {
        decimal cActualAmount = default(decimal);
        if (speSpecifiedTradeAllowanceCharge.ActualAmount != null) cActualAmount = speSpecifiedTradeAllowanceCharge.ActualAmount.Value;
        if (cActualAmount == 0) continue;
        bool bIsCharge = false;
        if (speSpecifiedTradeAllowanceCharge.ChargeIndicator != null) {
          bIsCharge = speSpecifiedTradeAllowanceCharge.ChargeIndicator.Item;
        }

        if (!bIsCharge) {
          cActualAmount *= -1;
        }

        decimal cBasisAmount = default(decimal);
        if (speSpecifiedTradeAllowanceCharge.BasisAmount != null)
        {
          cBasisAmount = speSpecifiedTradeAllowanceCharge.BasisAmount.Value;
        }

        int lPosKind;
        // Only the first remaining entry whose basis equals the final running total becomes a Sum
        // position. Every other remaining entry becomes a RealEstate position.
        if (cBasisAmount == cSumLinePrice && !bSumCreated) {
          lPosKind = (int)ZUGFeRDEnums.wfOrderPosType.Sum;
          bSumCreated = true;
        } else {
          lPosKind = (int)ZUGFeRDEnums.wfOrderPosType.RealEstate;
        }

        // A failed creation skips the entry without advancing lPosIndex.
        if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, purchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, lPosKind, ref errres)) continue;
        var purchaseOrderPos = purchaseOrder.Positions.get_oItem(lPosIndex);
        lPosIndex++;
        if (speSpecifiedTradeAllowanceCharge.Reason != null) purchaseOrderPos.oMember.set_Prop("name1", speSpecifiedTradeAllowanceCharge.Reason.Value);
        ZUGFeRDImport.mSetPosPrice(oClientInfo, purchaseOrderPos.oMember, cActualAmount, 1);

        // This depends on bSumCreated: once a Sum position exists, this and every later entry get
        // DiscountCalcType All and the percent. Before that, entries only have their tax checked
        // against CategoryTradeTax.
        if (bSumCreated) {
          if (bIsCharge) {
            purchaseOrderPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
          }

          purchaseOrderPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.All);
          decimal cPercent = default(decimal);
          if (speSpecifiedTradeAllowanceCharge.CalculationPercent != null) cPercent = speSpecifiedTradeAllowanceCharge.CalculationPercent.Value;
          purchaseOrderPos.oMember.set_Prop("Discount", cPercent);
        } else {
          if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, speSpecifiedTradeAllowanceCharge.CategoryTradeTax, purchaseOrderPos.oMember.get_lProp("TaxKey", 0))) {
            sDocNumbers.Add(purchaseOrderPos.oMember.get_sProp("PosNumber", ""));
          }
        }

      }

      //== Create logistics service charge positions
      if (sct.ApplicableHeaderTradeSettlement.SpecifiedLogisticsServiceCharge != null) {
        // Each logistics service charge becomes a RealEstate position priced at its applied
        // amount, with a tax check. Description and AppliedAmount must be present.
        foreach (LogisticsServiceChargeType speSpecifiedLogisticsServiceCharge in sct.ApplicableHeaderTradeSettlement.SpecifiedLogisticsServiceCharge) {
          if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, purchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, (int)ZUGFeRDEnums.wfOrderPosType.RealEstate, ref errres)) continue;
          var purchaseOrderPos = purchaseOrder.Positions.get_oItem(lPosIndex);
          lPosIndex++;
          purchaseOrderPos.oMember.set_Prop("name1", speSpecifiedLogisticsServiceCharge.Description.Value);
          decimal cAppliedAmount = speSpecifiedLogisticsServiceCharge.AppliedAmount.Value;
          ZUGFeRDImport.mSetPosPrice(oClientInfo, purchaseOrderPos.oMember, cAppliedAmount, 1);
          if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, speSpecifiedLogisticsServiceCharge.AppliedTradeTax, purchaseOrderPos.oMember.get_lProp("TaxKey", 0))) {
            sDocNumbers.Add(purchaseOrderPos.oMember.get_sProp("PosNumber", ""));
          }
        }
      }

      // Lists the numbers of all positions that failed the tax check in the order memo. The
      // translated text chooses singular or plural wording by count.
      if (sDocNumbers.Count > 0) {
        string sWarning = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Daten wurden importiert") + ". " + StringFunctions.vbCr();
        if (sDocNumbers.Count == 1) {
          sWarning += dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Position");
        } else {
          sWarning += dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Positionen");
        }

        sWarning += ": " + string.Join(",", sDocNumbers);
        purchaseOrder.oMember.set_Prop("MemoText", sWarning);
      }

      // Client values report the warning count and the creation errors to the calling workflow.
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsWarnings", sDocNumbers.Count);
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", errres);

      DynamicObject oEventParams = new DynamicObject();
      oEventParams.set_Prop("Order", purchaseOrder.oMember);
      oEventParams.set_Prop("OrderType", ZUGFeRDEnums.wfOrderType.Purchase);
      oEventParams.set_Prop("ZugferdDocument", this.mDocument);
      // Subscribers to the Zugferd SaveOrder event see the order, the order type and the document
      // before the order is saved.
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "Zugferd", "SaveOrder", "", oEventParams);


      // now saving the order
      int lNewOrderID = TalsaLor.Purchase.Orders.PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, purchaseOrder, true);

      // When the first save, with true, returns no positive ID, the save is repeated with false.
      if (!(lNewOrderID > 0))
      {
        lNewOrderID = TalsaLor.Purchase.Orders.PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, purchaseOrder, false);
      }

      return lNewOrderID;
    }

						    /// <summary>
						    /// Gives "Name: number" when the document has a name, and the invoice
						    /// number alone otherwise.
						    /// </summary>
						    public string GetDocumentName()
				{
					   if (this.mDocument.ExchangedDocument.Name != null && !string.IsNullOrEmpty(this.mDocument.ExchangedDocument.Name.Value)) {
						     return this.mDocument.ExchangedDocument.Name.Value + ": " + GetInvoiceNumber();
					} else {
						     return this.GetInvoiceNumber();
			}
				   }

					/// <summary>
					/// Identifies the supplier and stores the reference order, seller party XML,
					/// payment conditions and document name in client values for later steps such
					/// as lCreateOrder. It also resets the error counter.
					/// </summary>
					public int lGetTradePartyId(ClientInfo oClientInfo, ZUGFeRDEnums.wfOrderType lOrderType) {
						    var supplierID = ZUGFeRDHelper.lGetSupplierId(oClientInfo, this);

						    var referenceOrderID = 0;
						    var iPaymentConditions = 0;
						    // Without a supplier, the reference order stays 0 and the default
						    // payment condition stays 0. lCreateOrder then falls back to the
						    // helper for the reference order.
						    if (supplierID != 0) {
							    // The reference order is searched with the Order type and the
							    // found supplier.
							    referenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, (int)ZUGFeRDEnums.wfOrderType.Order, this.CrossIndustryDocumentType.SupplyChainTradeTransaction, supplierID);
							    iPaymentConditions = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + supplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
						    }

						    // Conditions are built even when no supplier was found, then only from
						    // the document's own terms and a default condition of 0.
						    var paymentConditions = this.GetPaymentConditions(oClientInfo, iPaymentConditions);
						    var tradeParty = new ZUGFeRDHelper.TradePartyType(this.GetSellerTradeParty());

						    ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID", referenceOrderID);
						    ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_SellerTradePartyNames", tradeParty.ToXmlString());

						    ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", paymentConditions.ToXmlString());
						    ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_HeaderExchangedDocument", this.GetDocumentName());
						    ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", 0);
						    return supplierID;
					}

					/// <summary>
					/// Stages the document for an accounting import. It optionally saves an XML
					/// copy, then replaces the user's or mail's staging header, adds one row per
					/// non-zero line and moves the most common tax key to the header.
					/// </summary>
					public int lProcessZUGFeRDAccountingImport(ClientInfo oClientInfo, string sUser, int lSupplierID, int lDocumentID, int lMailID)
					{
						    string sInvoiceNumber = string.Empty;
						    // Failures while saving the copy are only logged. The import
						    // continues, possibly with an empty invoice number.
						    try {
							    // Asterisks are removed from the invoice number before it is used
							    // in file names and booking texts.
							    sInvoiceNumber = this.GetInvoiceNumber().Replace("*", "");
							    // The copy is written only for imports without a mail, and only
							    // when LogZUGFeRDImport is enabled.
							    if (lMailID == 0 && GeneralProperties.gbGetGeneralProperty(oClientInfo, "LogZUGFeRDImport", false, 0, 0)) {
								    var sDatabaseIDPath = oClientInfo.sDocPath;
								    var sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
								    var sDatabasePath = Path.Combine(sDatabaseIDPath, StringFunctions.gsEncryptString(sDatabase));
								    var sPath = Path.Combine(sDatabasePath, "ZUGFeRDImport");
								    var acInvalidFileNameChars = Path.GetInvalidFileNameChars();
								    // Characters that are invalid in file names become '_', and
								    // the ticks suffix keeps repeated imports apart.
								    var sFileInvoiceNumber = new string(sInvoiceNumber.Select(c => acInvalidFileNameChars.Contains(c) ? '_' : c).ToArray());
								    var sFileName = Path.Combine(sPath, "ZUGfERD_" + sFileInvoiceNumber + "_" + DateTime.Now.Ticks.ToString() + ".xml");
								    if (!Sys.FileObjects.FileSystem.FolderExists(sPath)) {
									    Sys.FileObjects.FileSystem.CreateFolder(sPath);
								    }

								    if (Sys.FileObjects.FileSystem.FolderExists(sPath)) {
									    if (Sys.FileObjects.FileSystem.FileExists(sFileName)) {
										    Sys.FileObjects.FileSystem.DeleteFile(sFileName, false);
									    }

									    this.bWrite(sFileName);
								    }
							    }
						    }
						    catch (Exception ex) {
							    oClientInfo.LogSysEvent(ex.ToString());
						    }

						    // The same fallbacks as in lCreateOrder: missing buyer order or due
						    // dates take the invoice date.
						    DateTime dtInvoiceDate = this.InvoiceDate;
						    DateTime dtBuyerOrderDate = this.BuyerOrderDate;
						    DateTime dtDeliveryDate = this.DeliveryDate;
						    DateTime dtDueDate = this.DueDate;

						    if (dtBuyerOrderDate == DateTime.MinValue) {
							    dtBuyerOrderDate = dtInvoiceDate;
						    }

						    if (dtDueDate == DateTime.MinValue)
						    {
							    dtDueDate = dtInvoiceDate;
						    }

						    var oMap = new DynamicObject();
						    oMap.set_Prop("DocumentID", lDocumentID);
						    oMap.set_Prop("SupplierID", lSupplierID);
						    oMap.set_Prop("DocumentDate", dtInvoiceDate);
						    oMap.set_Prop("BookingDate", dtBuyerOrderDate);
						    oMap.set_Prop("OrigOrderNumber", sInvoiceNumber);
						    oMap.set_Prop("BookingText", "ZUGFeRD EK-Beleg " + sInvoiceNumber);
						    // Starts at 0 and is replaced by the grand total below when one
						    // exists.
						    oMap.set_Prop("TotalAmount", 0);
						    if (lMailID > 0) {
							    oMap.set_Prop("MailID", lMailID);
						    }

						    int lPaymentConditions = 0;
						    if (lSupplierID > 0) {
							    // The supplier's default impersonal account and payment condition
							    // seed the header.
							    oMap.set_Prop("ImpersonalAccountID", DataMethods.glGetDBValue(oClientInfo, "DefaultImpersonalAccountID", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient));
							    lPaymentConditions = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
							    oMap.set_Prop("PaymentConditionID", lPaymentConditions);
						    }

						    var sCurr = this.CurrUnit;
						    if (!string.IsNullOrEmpty(sCurr) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurr.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
							    oMap.set_Prop("CurrUnit", sCurr);
						    }

						    CrossIndustryInvoiceType cid = this.mDocument;
						    SupplyChainTradeTransactionType sct = cid.SupplyChainTradeTransaction;

						    if (sct.ApplicableHeaderTradeSettlement != null) {
							    if (sct.ApplicableHeaderTradeSettlement.PaymentReference != null) {
								    oMap.set_Prop("idcDtaRefNr", sct.ApplicableHeaderTradeSettlement.PaymentReference.Value);
							    }

							    // The first payment means type code's member name is passed to the
							    // conditions helper.
							    string sPaymentMeansCodeValue = null;
							    if (sct.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null) {
								    if (sct.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Length > 0) {
										    var typeCode = sct.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
										    if (typeCode != null) {
											    sPaymentMeansCodeValue = typeCode.Value.ToString();
										    }
								    }
							    }

							    if (sct.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms != null) {
								    var paymentConditions = new ZUGFeRDHelper.PaymentConditions(oClientInfo, dtBuyerOrderDate, sct.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms, lPaymentConditions, sPaymentMeansCodeValue);
								    // The first condition that differs from the supplier default
								    // replaces PaymentConditionID. With a default of 5 and
								    // conditions [5, 8], the header gets 8.
								    if (paymentConditions.Conditions.Count > 0) {
									    foreach (ZUGFeRDHelper.PaymentCondition condition in paymentConditions.Conditions) {
										    if (condition.lConditionID != lPaymentConditions) {
											    oMap.set_Prop("PaymentConditionID", condition.lConditionID);
											    break;
										    }
									    }
								    }
							    }

							    TradePartyType UltimateShipToTradeParty = null;
							    if (sct.ApplicableHeaderTradeDelivery != null) UltimateShipToTradeParty = sct.ApplicableHeaderTradeDelivery.UltimateShipToTradeParty;
							    // The ultimate ship-to party supplies the address fields when
							    // present, and the seller party supplies them otherwise.
							    if (UltimateShipToTradeParty != null) {
								    ZUGFeRDImport.mSetTradeParty(oMap, UltimateShipToTradeParty, string.Empty);
							    } else if (sct.ApplicableHeaderTradeAgreement != null) {
								    ZUGFeRDImport.mSetTradeParty(oMap, sct.ApplicableHeaderTradeAgreement.SellerTradeParty, string.Empty);
							    }

							    if (sct.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation != null && sct.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount != null) {
								    decimal cTotal = default(decimal);
								    foreach (var grandTotalAmountType in sct.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount) {
									    // Uses the same currency filter as GrandTotalAmount.
									    // Entries without a currency or in the accepted currency
									    // are summed.
									    if (grandTotalAmountType.currencyID == null || grandTotalAmountType.currencyID == sCurr) {
										    cTotal += grandTotalAmountType.Value;
									    }
								    }

								    oMap.set_Prop("TotalAmount", cTotal);
							    }
						    }

						    string sWhere;
						    // Without a mail, the user's unmailed staging rows are replaced. With
						    // a mail, the rows for that mail and document are replaced.
						    if (lMailID == 0) {
							    sWhere = "(MailID IS NULL OR MailID=0) AND UserInitials=" + Extensions.gs2Sql(sUser);
						    } else {
							    sWhere = "MailID=" + lMailID.ToString() + " AND DocumentID=" + lDocumentID.ToString();
						    }

						    // Position rows are deleted first, because the subquery finds them
						    // through the header rows that the next delete removes.
						    DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID IN (SELECT TempAccountingImportID FROM tdZUGFeRDTempAccountingImport WHERE " + sWhere + ")");
						    DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImport", sWhere);

						    // The new header ID is also stamped on every position row below.
						    int lTempAccountingImportID = RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImport");
						    oMap.set_Prop("TempAccountingImportID", lTempAccountingImportID);
						    oMap.set_Prop("UserInitials", sUser);

						    string strInsertExpression = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oMap, "tdZUGFeRDTempAccountingImport");
						    DataMethods2.glDBExecute(oClientInfo, strInsertExpression);

						    // add zugferd positions
						    if (CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null) {
							    foreach (var positionType in CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem) {
								    try {
									    var oPosMap = new DynamicObject();
									    if (positionType.SpecifiedTradeProduct != null && positionType.SpecifiedTradeProduct.Name != null) {
										    oPosMap.set_Prop("PosName", positionType.SpecifiedTradeProduct.Name.Value);
										    // Position names longer than 100 characters are cut to
										    // 100.
										    if (oPosMap.get_sProp("PosName", "").Length > 100) {
											    oPosMap.set_Prop("PosName", dorrador.Sys.Data.Extensions.gsLeft(oPosMap.get_sProp("PosName", ""), 100));
										    }
									    }

									    if (positionType.SpecifiedLineTradeSettlement != null) {
										    if (positionType.SpecifiedLineTradeSettlement.ApplicableTradeTax != null) {
											    // The tax percent comes from the line's tax entries
											    // and is then mapped to a tax key.
											    oPosMap.set_Prop("TaxPercent", ZUGFeRDImport.cGetTaxRate(oClientInfo, positionType.SpecifiedLineTradeSettlement.ApplicableTradeTax));
											    oPosMap.set_Prop("TaxKey", DataTypeFunctions.glCInt(ZUGFeRDMethods.gsGetTaxKey(oClientInfo, oPosMap.get_cProp("TaxPercent", 0))));
										    }

										    if (positionType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null) {
											    decimal cAmount = default(decimal);
											    if (positionType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount != null)
												    cAmount = positionType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
											    oPosMap.set_Prop("Amount", cAmount);
										    }
									    }

									    // Lines whose amount is 0, or whose amount is missing, are
									    // not staged.
									    if (oPosMap.get_cProp("Amount", 0) != 0) {
										    oPosMap.set_Prop("TempAccountingImportPosID", RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImportPos"));
										    oPosMap.set_Prop("TempAccountingImportID", lTempAccountingImportID);
										    strInsertExpression = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oPosMap, "tdZUGFeRDTempAccountingImportPos");
										    DataMethods2.glDBExecute(oClientInfo, strInsertExpression);
									    }
								    }
								    catch (Exception ex) {
									    oClientInfo.LogSysEvent("ProcessZUGFeRDAccountingImport: " + ex.ToString());
								    }
							    }
						    }

						    // Groups the staged rows by tax percent and takes the most frequent
						    // one.
						    var rs = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 TaxPercent", "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID=" + lTempAccountingImportID.ToString(), "TaxPercent", "Count(*) DESC", PublicEnums.wfEnumDataSources.wfDataSourceClient);
						    if (rs.RecordCount > 0) {
							    string sKey = ZUGFeRDMethods.gsGetTaxKey(oClientInfo, rs.get_Item("TaxPercent").cValue);
							    // The header gets that key, and rows carrying the same key are
							    // cleared so that only deviating rows keep their own key. With
							    // three lines at one rate and one at another, only the odd line
							    // keeps a key.
							    if (sKey.Length > 0) {
								    DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImport", "TaxKey=" + sKey.gs2Sql(), "TempAccountingImportID=" + lTempAccountingImportID.ToString());
								    DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TaxKey=NULL", "TempAccountingImportID=" + lTempAccountingImportID.ToString() + " AND TaxKey=" + sKey.gs2Sql());
							    }
						    }

						    return lTempAccountingImportID;
				}
				/// <summary>
				/// Builds the conditions from the invoice date, the document's payment terms, the
				/// first payment means code and the given default condition.
				/// </summary>
				public ZUGFeRDHelper.PaymentConditions GetPaymentConditions(ClientInfo oClientInfo, int lDefaultPaymentCondition) {
						    string sPaymentMeansCodeValue = null;
						    if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null) {
							    if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Length > 0) {
									    var typeCode = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
									    if (typeCode != null) {
										    sPaymentMeansCodeValue = typeCode.Value.ToString();
									    }
							    }
						    }

						    var paymentConditions = new ZUGFeRDHelper.PaymentConditions(oClientInfo, this.InvoiceDate, this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms, lDefaultPaymentCondition, sPaymentMeansCodeValue);
						    return paymentConditions;
				}

				/// <summary>
				/// Appends a non-empty note to the document header. If no header exists yet, it
				/// creates one holding only this note.
				/// </summary>
				public void AddHeaderNote(string sNote) {
						    if (sNote.bIsNotNullOrEmpty()) {
							    NoteType specifiedNote = new NoteType {
								    Content = new TextType { Value = sNote }
							    };

							    if (this.CrossIndustryDocumentType.ExchangedDocument == null) {
								this.CrossIndustryDocumentType.ExchangedDocument = new ExchangedDocumentType {
									    IncludedNote = new NoteType[1]
								    };
							    } else {
								    NoteType[] notes = this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote;
								    // Handles a header whose note array is null by growing from 0
								    // to 1.
								    Array.Resize(ref notes, (notes == null ? 0 : notes.Length) + 1);
								    this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote = notes;
							    }

							    // The new note always goes into the last slot, whichever branch
							    // prepared it.
							    this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote[this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote.GetUpperBound(0)] = specifiedNote;
						    }
				}

				/// <summary>
				/// Appends the sales order's PDF, then each stored document of that order, to the
				/// additional referenced documents, keeping entries already present. All appended
				/// entries use type code Item916.
				/// </summary>
				public void AddOrderDocuments(ClientInfo oClientInfo, int lOrderID) {
						    // The agreement node must exist. A missing list starts as an empty
						    // array.
						    var arrReferencedDocumentType = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.AdditionalReferencedDocument;
						    if (arrReferencedDocumentType == null) {
							    arrReferencedDocumentType = new ReferencedDocumentType[0];
						    }

						    // first value is the pdf for this order
						    dorrador.Sys.Print.PdfDocument.PDFDocument oPDF = dorrador.FrontendApp.Print.ToolFunctions.goGetSalesOrderPDF(oClientInfo, lOrderID);
						    // Without a generated PDF, only the stored documents are attached.
						    if (oPDF != null) {
							    Array.Resize(ref arrReferencedDocumentType, arrReferencedDocumentType.Length + 1);
							    var oNewType = new ReferencedDocumentType();
							    arrReferencedDocumentType[arrReferencedDocumentType.GetUpperBound(0)] = oNewType;
							    string sName = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
							    // The PDF is named after the order number, and the order ID serves
							    // as its issuer ID.
							    oNewType.AttachmentBinaryObject = new BinaryObjectType { Value = oPDF.oPDFStream(), filename = sName + ".pdf", mimeCode = "application/pdf" };
							    oNewType.Name = new TextType[1];
							    oNewType.Name[0] = new TextType { Value = sName };
							    oNewType.TypeCode = new DocumentCodeType { Value = DocumentCodeContentType.Item916 };
							    oNewType.IssuerAssignedID = new IDType { Value = lOrderID.ToString() };
						    }

						    // then the documents
						    var colAdditionalReferencedDocuments = ZUGFeRDHelper.mGetAdditionalReferencedDocuments(oClientInfo, lOrderID);
						    if (colAdditionalReferencedDocuments != null && colAdditionalReferencedDocuments.Length > 0) {
							    foreach (var oReferencedDocument in colAdditionalReferencedDocuments) {
								    var abData = Sys.Document.DocumentTools.galGetDocumentBinaryData(oClientInfo, oReferencedDocument.DocumentID);
								    // Documents without binary data are skipped.
								    if (abData != null) {
									    Array.Resize(ref arrReferencedDocumentType, arrReferencedDocumentType.Length + 1);
									    var oNewType = new ReferencedDocumentType();
									    arrReferencedDocumentType[arrReferencedDocumentType.GetUpperBound(0)] = oNewType;
									    // DocumentTypeDesc is used as the MIME code and the
									    // document name as the file name.
									    oNewType.AttachmentBinaryObject = new BinaryObjectType { Value = abData, filename = oReferencedDocument.Name, mimeCode = oReferencedDocument.DocumentTypeDesc };
									    oNewType.Name = new TextType[1];
									    oNewType.Name[0] = new TextType { Value = oReferencedDocument.Name };
									    oNewType.TypeCode = new DocumentCodeType { Value = DocumentCodeContentType.Item916 };
									    oNewType.IssuerAssignedID = new IDType { Value = oReferencedDocument.DocumentID.ToString() };
								    }
							    }
						    }

						    // Written back even when nothing was added, which leaves an empty
						    // array rather than null.
						    this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.AdditionalReferencedDocument = arrReferencedDocumentType;
					  }
					}
				}
