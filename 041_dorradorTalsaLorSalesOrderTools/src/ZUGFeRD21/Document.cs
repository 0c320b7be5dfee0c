/*
 * Builds and reads UN/CEFACT Cross Industry Invoice XML (the ZUGFeRD / Factur-X model) held in one
 * CrossIndustryInvoiceType tree. The sales-order constructor fills that tree in a fixed order:
 * document context, header document, delivery (which creates the trade transaction), agreement,
 * settlement, line items, references and finally the monetary totals, which sum what the earlier
 * steps wrote. The other constructors deserialize existing XML, which the lookup methods then
 * match against suppliers, customers and payment conditions. lGetTradePartyId stores client values
 * that lCreateOrder later reads to build a purchase order, and lProcessZUGFeRDAccountingImport
 * writes temporary accounting rows instead. The "Fincancials" flag on an order flips the signs of
 * quantities and amounts throughout.
 */
using static dorrador.Sys.Data.PublicEnums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Main;
using dorrador.Sys.Print;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.FrontendApp.Print;
namespace dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21
{
  /// <summary>
  /// Each instance wraps exactly one CrossIndustryInvoiceType in mDocument. Every property and
  /// method reads or writes that single tree, and most of them walk through
  /// SupplyChainTradeTransaction and its agreement, delivery and settlement children without null
  /// checks, so those nodes must exist before they are used.
  /// </summary>
  public class Document : IDocument
  {
    #region Fields
    /// <summary>
    /// Namespace of the root invoice element. It is registered under the prefix "rsm" when
    /// serializing and is internal, so other types in this assembly can refer to the same URN.
    /// </summary>
    internal static readonly string sInvoiceNamespace = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    /// <summary>
    /// Namespace of the reusable aggregate entities (parties, settlement, line items). It is
    /// written under the prefix "ram" by XmlSerializerNamespaces.
    /// </summary>
    internal static readonly string sReusableAggregateBusinessInformationEntityNamespace = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    /// <summary>
    /// One serializer per instance, bound to the root invoice type. Every reading constructor and
    /// both writers (bWrite and sGetContent) use this same instance.
    /// </summary>
    private XmlSerializer mSerializer = new XmlSerializer(typeof(CrossIndustryInvoiceType));
    /// <summary>
    /// The invoice tree every member works on. It is set once by a constructor and then only
    /// mutated, never replaced.
    /// </summary>
    private CrossIndustryInvoiceType mDocument;
    /// <summary>
    /// Fixed at 4 and never changed by this class; it is only returned through the Schema property.
    /// </summary>
    private int mlSchema = 4;
    /// <summary>
    /// Stays null until the XmlSerializerNamespaces property is read for the first time; after that
    /// the same prefix table is reused for every write.
    /// </summary>
    private XmlSerializerNamespaces mXmlSerializerNamespaces = null;
    /// <summary>
    /// Lazy caches for GetSellerTradePartyIds and GetBuyerTradePartyIds. Once filled they are never
    /// rebuilt, so later edits to the party IDs in mDocument are not reflected in them.
    /// </summary>
    private List<String> mSupplierIds;
    private List<String> mCustomerIds;
    /// <summary>
    /// Lazy caches for the seller and buyer party names, with the same fill-once behaviour as the
    /// ID caches above.
    /// </summary>
    private List<String> mSupplierNames;
    private List<String> mCustomerNames;

    /// <summary>
    /// Namespace URNs for the unqualified and qualified data types, registered under the prefixes
    /// "udt" and "qdt".
    /// </summary>
    const string msUnqualifiedDataTypeNamespace = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    const string msQualifiedDataTypeNamespace100 = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
    #endregion //Fields
    #region Properties
    /// <summary>
    /// Value written as the guideline ID by mAddGuidelineSpecifiedDocumentContextParameter. Because
    /// it is virtual, a derived class can emit a different profile URN without touching the builder
    /// code.
    /// </summary>
    public virtual string sDocumentContextParameterType
    {
      get { return "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended"; }
    }

    /// <summary>
    /// Prefix table passed to every Serialize call, so the output uses the short prefixes qdt, rsm,
    /// ram, xs and udt instead of generated ones.
    /// </summary>
    private XmlSerializerNamespaces XmlSerializerNamespaces
    {
      get
      {
        // The table is built only on the first access. Later calls return the cached object, so
        // all writes of this instance share identical prefixes.
        if (mXmlSerializerNamespaces == null)
        {
          mXmlSerializerNamespaces = new XmlSerializerNamespaces();
          mXmlSerializerNamespaces.Add("qdt", msQualifiedDataTypeNamespace100);
          mXmlSerializerNamespaces.Add("rsm", sInvoiceNamespace);
          mXmlSerializerNamespaces.Add("ram", sReusableAggregateBusinessInformationEntityNamespace);
          mXmlSerializerNamespaces.Add("xs", "http://www.w3.org/2001/XMLSchema");
          mXmlSerializerNamespaces.Add("udt", msUnqualifiedDataTypeNamespace);
        }
        return mXmlSerializerNamespaces;
      }
    }

    /// <summary>
    /// Exposes the live tree rather than a copy. Changes made through this reference show up in
    /// what bWrite and sGetContent serialize.
    /// </summary>
    public CrossIndustryInvoiceType CrossIndustryDocumentType
    {
      get { return mDocument; }
    }

    /// <summary>
    /// Reads and writes IssueDateTime through the dtGetDate and SetDate helpers. There are no null
    /// checks, so ExchangedDocument and its IssueDateTime must already exist; the sales-order
    /// builder creates both in mAddHeaderExchangedDocument.
    /// </summary>
    public DateTime InvoiceDate
    {
      get { return mDocument.ExchangedDocument.IssueDateTime.dtGetDate(); }
      set { mDocument.ExchangedDocument.IssueDateTime.SetDate(value); }
    }

    /// <summary>
    /// No null checks on the despatch advice path. The sales-order builder in this class never
    /// creates DespatchAdviceReferencedDocument, so this property only works on trees where that
    /// node is present, for example ones loaded from XML.
    /// </summary>
    public DateTime DespatchDate
    {
      get { return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DespatchAdviceReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate(); }
      set { mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DespatchAdviceReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
    }

    /// <summary>
    /// Prefers the delivery-note issue date and falls back to the actual delivery event. If neither
    /// is present it returns DateTime.MinValue, which callers such as lCreateOrder pass on
    /// unchanged. On a tree built from a sales order only the event is filled, so the getter
    /// returns the event date.
    /// </summary>
    public DateTime DeliveryDate
    {
      get
      {
        DateTime dt = DateTime.MinValue;
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime != null)
        {
          dt = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
        }
        if (dt == DateTime.MinValue)
        {
          if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent != null &&
            mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
          {
            dt = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.dtGetDate();
          }
        }

        return dt;
      }
      // The setter writes only the delivery-note path, which must already exist. Setting the value
      // does not touch the actual-delivery event that the getter falls back to.
      set { mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
    }

    /// <summary>
    /// Returns DateTime.MinValue when there is no buyer order reference or it has no date.
    /// lCreateOrder and lProcessZUGFeRDAccountingImport then substitute the invoice date.
    /// mAddReferencedDocuments creates the reference without any date, so on a built tree this
    /// getter yields MinValue.
    /// </summary>
    public DateTime BuyerOrderDate
    {
      get
      {
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument != null &&
          mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime != null)
        {
          return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
        }
        return DateTime.MinValue;
      }
      // The setter assumes both BuyerOrderReferencedDocument and its FormattedIssueDateTime exist;
      // it creates neither.
      set { mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
    }

    /// <summary>
    /// Reads the seller order reference date without null checks, so SellerOrderReferencedDocument
    /// must exist in the tree.
    /// </summary>
    public DateTime SellerOrderDate
    {
      get { return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate(); }
      set { mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value); }
    }

    /// <summary>
    /// Uses the effective period of the exchanged document, which must already exist. The
    /// sales-order builder does not create it.
    /// </summary>
    public DateTime CompleteDate
    {
      get { return mDocument.ExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.dtGetDate(); }
      set { mDocument.ExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.SetDate(value); }
    }

    /// <summary>
    /// Taken from the billing period end date in the header settlement. It returns
    /// DateTime.MinValue when that period or its end date is missing, and import callers then fall
    /// back to the invoice date.
    /// </summary>
    public DateTime DueDate
    {
      get
      {
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod != null &&
          mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime != null)
        {
          return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime.dtGetDate();
        }
        return DateTime.MinValue;
      }
      set { mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime.SetDate(value); }
    }

    /// <summary>
    /// Only OccurrenceDateTime is checked for null. ActualDeliverySupplyChainEvent itself must
    /// exist, which the sales-order builder guarantees only when the order has a delivery date.
    /// </summary>
    public DateTime ActualDeliveryOccurrenceDate
    {
      get
      {
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
        {
          return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.dtGetDate();
        }
        return DateTime.MinValue;
      }
      set { mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.SetDate(value); }
    }

    /// <summary>
    /// Returns the currency enum member name as text, or an empty string when the settlement has no
    /// invoice currency. GrandTotalAmount and the import methods compare amount currency IDs
    /// against this string.
    /// </summary>
    public string CurrUnit
    {
      get
      {
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode != null)
        {
          return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode.Value.ToString();
        }
        return String.Empty;
      }
      set
      {
        CurrencyCodeContentType oCurrencyCode;
        // Enum.TryParse matches member names and numeric strings. Any other value is ignored
        // silently, and the setter needs InvoiceCurrencyCode to exist already because it only
        // replaces the Value.
        if (Enum.TryParse(value, out oCurrencyCode))
        {
          this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode.Value = oCurrencyCode;
        }
      }
    }

    /// <summary>
    /// Adds every grand-total amount whose currencyID is null or equal to CurrUnit.
    /// mAddMonetarySummation writes a single grand total without a currency, so for a built tree
    /// with gross 119.00 the result is 119.00. Returns 0 when the summation is missing.
    /// </summary>
    public decimal GrandTotalAmount
    {
      get
      {
        decimal cSum = 0;
        String sCurrUnit = this.CurrUnit;

        var oMonetarySummation = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation;
        if (oMonetarySummation != null && oMonetarySummation.GrandTotalAmount != null)
        {
          foreach (var oAmount in oMonetarySummation.GrandTotalAmount)
          {
            if (oAmount.currencyID == null || oAmount.currencyID == sCurrUnit)
              cSum += oAmount.Value;
          }
        }
        return cSum;
      }
    }

    /// <summary>
    /// Exposes the fixed value of mlSchema.
    /// </summary>
    public int Schema
    {
      get { return this.mlSchema; }
    }
    #endregion //Properties

    #region Constructors
    /// <summary>
    /// Creates an empty root whose nested nodes are all null. Any property that walks into the
    /// transaction throws a NullReferenceException until the tree has been filled.
    /// </summary>
    public Document()
    {
      this.mDocument = new CrossIndustryInvoiceType();
    }

    /// <summary>
    /// Builds the invoice from a sales order. The call order below matters, because later steps
    /// read nodes that earlier steps create.
    /// </summary>
    public Document(ClientInfo oClientInfo, SalesOrder oOrder)
      : this()
    {
      // Copies the order type's "Fincancials" value onto the order member; it defaults to 0 when
      // no type row exists. Every later step reads this value from the member to decide whether to
      // negate quantities and amounts.
      oOrder.oMember.set_Prop("Fincancials", DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType").ToString(),
        0, wfEnumDataSources.wfDataSourceClient));

      this.mAddGuidelineSpecifiedDocumentContextParameter(oOrder.oMember); //BG-2
      this.mAddHeaderExchangedDocument(oClientInfo, oOrder.oMember);    //BG-1
      // Must run before the agreement and settlement steps, because it is the step that creates
      // SupplyChainTradeTransaction.
      this.mAddApplicableSupplyChainTradeDelivery(oClientInfo, oOrder.oMember); //BT-71
      this.mAddSupplyChainTradeAgreementType(oClientInfo, oOrder.oMember); //BT-10 - BT-21
      // Runs before the position step because mHandlePositions stores header allowances on the
      // settlement object created here. The payment means lookup inside it may write payment terms
      // that a later terms step replaces.
      this.mAddApplicableSupplyChainTradeSettlement(oClientInfo, oOrder); // BT-1 - BT-8
      this.mHandlePositions(oClientInfo, oOrder);
      // Needs both the agreement from mAddSupplyChainTradeAgreementType and the settlement, since
      // it adds buyer, contract and invoice references to them.
      this.mAddReferencedDocuments(oClientInfo, oOrder.oMember);
      // Runs last because it sums the line totals, header allowances and header tax amounts that
      // all the earlier steps produced.
      this.mAddMonetarySummation(oClientInfo, oOrder);

    }

    /// <summary>
    /// Turns the order positions into CII line items and header allowance/charge entries, and
    /// stores both arrays on the transaction.
    /// </summary>
    private void mHandlePositions(ClientInfo oClientInfo, SalesOrder oOrder)
    {
      String sCurrUnit = oOrder.oMember.get_sProp("CurrUnit");
      bool bPriceType = oOrder.oMember.get_bProp("PriceType");
      // When PriceType is set, the order is recalculated through the helper first. The same flag
      // later makes mGetApplicableTradeTax subtract the tax value from each tax base.
      if (bPriceType)
      {
        ZUGFeRDHelper.mRecalcOrder(oClientInfo, oOrder);
      }

      List<SupplyChainTradeLineItemType> oProductPositions = new List<SupplyChainTradeLineItemType>();
      List<TradeAllowanceChargeType> oTradeAllowanceCharges = new List<TradeAllowanceChargeType>();
      foreach (SalesOrderPos oPos in oOrder.Positions)
      {
        // Deleted positions (any non-zero PosDeleted) and internal positions produce no output at
        // all.
        if (oPos.oMember.get_lProp("PosDeleted") != 0 || oPos.oMember.get_bProp("IsInternalPos"))
          continue;
        int lPosType = oPos.oMember.get_lProp("PosType");
        // Types 1 to 3 become line items and type 5 becomes a header allowance or charge. Every
        // other position type is skipped without output.
        switch (lPosType)
        {
          case 1:
          case 2:
          case 3:
            oProductPositions.Add(this.mGetProductPosition(oClientInfo, oOrder, oPos));
            break;
          case 5:
            TradeAllowanceChargeType oTradeAllowanceCharge = this.mGetSumPosition(oClientInfo, oPos, sCurrUnit);
            if (oTradeAllowanceCharge != null)
              oTradeAllowanceCharges.Add(oTradeAllowanceCharge);
            break;
        }
      }

      // Each array is assigned only when it has entries. Otherwise the property stays null, which
      // the null checks in mAddMonetarySummation rely on.
      if (oProductPositions.Count > 0)
        CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem = oProductPositions.ToArray();
      if (oTradeAllowanceCharges.Count > 0)
        CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge = oTradeAllowanceCharges.ToArray();

    }

    /// <summary>
    /// Converts a sum position (type 5) into a header allowance or charge. It returns null when the
    /// position has no discount sum, and the caller drops that entry.
    /// </summary>
    private TradeAllowanceChargeType mGetSumPosition(ClientInfo oClientInfo, SalesOrderPos oPos, String sCurrUnit)
    {

      decimal cDiscountSum = oPos.oMember.get_cProp("DiscountS");
      // A position with DiscountS equal to 0 produces no allowance or charge.
      if (cDiscountSum == 0)
        return null;
      decimal cDiscount = oPos.oMember.get_cProp("Discount");
      int lDiscountType = oPos.oMember.get_lProp("DiscountType");
      decimal cPrice = oPos.oMember.get_cProp("Price");
      string sName1 = oPos.oMember.get_sProp("name1");
      int lTaxKey = oPos.oMember.get_lProp("TaxKey");

      TradeAllowanceChargeType oTradeAllowance = new TradeAllowanceChargeType();
      oTradeAllowance.ChargeIndicator = new IndicatorType();
      // DiscountType 2 marks a charge and keeps the sign. Every other type is an allowance and the
      // sum is negated, so a DiscountS of -12.50 becomes an ActualAmount of 12.50.
      switch (lDiscountType)
      {
        case 2: //ZUschlag
          oTradeAllowance.ChargeIndicator.Item = true;
          break;
        default:
          oTradeAllowance.ChargeIndicator.Item = false;
          cDiscountSum *= -1;
          break;
      }

      // When name1 is empty the reason text falls back to a fixed English label chosen by
      // DiscountType.
      if (String.IsNullOrEmpty(sName1))
      {
        switch (lDiscountType)
        {
          case 2: //ZUschlag
            sName1 = "ExtraCharge";
            break;
          case 1: // Rabatt
            sName1 = "Discount";
            break;
          default: //Position mit Preis 0
            sName1 = "Sum";
            break;
        }
      }

      oTradeAllowance.Reason = new TextType() { Value = sName1 };
      // The percentage is the position's Discount, and the basis amount is the position's Price.
      // No currency ID is set on either amount.
      oTradeAllowance.CalculationPercent = new PercentType() { Value = cDiscount };
      oTradeAllowance.BasisAmount = new AmountType() { Value = cPrice, currencyID = null };
      oTradeAllowance.ActualAmount = new AmountType() { Value = cDiscountSum, currencyID = null };

      oTradeAllowance.BasisQuantity = null; 
      oTradeAllowance.ReasonCode = null; 

      // A positive tax key on the sum position is not used directly. The tax key of the nearest
      // preceding product position of the same order is used instead.
      if (lTaxKey > 0)
      {
        int lPosIndex = oPos.oMember.get_lProp("PosIndex");
        int lOrderID = oPos.oMember.get_lProp("OrderID");
        // Selects TOP 1 TaxKey from positions of type 1 to 3 that have a key, belong to the same
        // OrderID and have a lower PosIndex, sorted by PosIndex descending, which gives the
        // closest position above this one.
        FastRecordset oTaxRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 1 TaxKey", "tdSalesOrderPos", "PosType IN (1,2,3) AND TaxKey>0 AND OrderID=" + lOrderID.ToString() + " AND PosIndex<" + lPosIndex.ToString(), string.Empty, "PosIndex desc", wfEnumDataSources.wfDataSourceClient);
        if (!oTaxRS.EOF)
        {
          // If no such position exists, the entry gets no CategoryTradeTax at all. The sum
          // position's own key is never written.
          lTaxKey = oTaxRS[0].lValue;

          decimal cTaxRate = dorrador.Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
          TaxCategoryCodeContentType oTaxCategoryCodeContentType;
          // The category code string from the helper must match a TaxCategoryCodeContentType
          // member name. If it does not, the tax block is omitted.
          if (Enum.TryParse(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxRate), out oTaxCategoryCodeContentType))
          {
            TradeTaxType oTradeTax = new TradeTaxType()
            {
              TypeCode = new TaxTypeCodeType() { Value = TaxTypeCodeContentType.VAT },
              CategoryCode = new TaxCategoryCodeType() { Value = oTaxCategoryCodeContentType },
              RateApplicablePercent = new PercentType() { Value = cTaxRate }
            };
            oTradeAllowance.CategoryTradeTax = oTradeTax;
          }
        }
      }

      return oTradeAllowance;
    }

    /// <summary>
    /// Builds one CII line item from a product position: identifiers, texts, gross and net price,
    /// quantity, tax, line total and delivery references.
    /// </summary>
    private SupplyChainTradeLineItemType mGetProductPosition(ClientInfo oClientInfo, SalesOrder oOrder, SalesOrderPos oPos)
    {
      SupplyChainTradeLineItemType oSupplyChainTradeLineItemType = new SupplyChainTradeLineItemType();
      oSupplyChainTradeLineItemType.AssociatedDocumentLineDocument = new DocumentLineDocumentType();
      oSupplyChainTradeLineItemType.SpecifiedLineTradeAgreement = new LineTradeAgreementType();
      oSupplyChainTradeLineItemType.SpecifiedTradeProduct = new TradeProductType();

      // The position's PosIndex, read as a string, becomes the line ID.
      oSupplyChainTradeLineItemType.AssociatedDocumentLineDocument.LineID = new IDType() { Value = oPos.oMember.get_sProp("PosIndex") };

      int lProductID = oPos.oMember.get_lProp("ProductID");

      // A product EAN found for the position's unit is written as the global ID with scheme
      // "0160". When none is found, GlobalID stays unset.
      String sEANNumber = ZUGFeRDHelper.sGetProductEANNumber(oClientInfo, lProductID, oPos.oMember.get_sProp("Unit"));
      if (!String.IsNullOrEmpty(sEANNumber))
      {
        oSupplyChainTradeLineItemType.SpecifiedTradeProduct.GlobalID = new IDType() { Value = sEANNumber, schemeID = "0160"};
      }
      NoteType[] oNotes = null;

      String sPosName = oPos.oMember.get_sProp("name1");
      if (!String.IsNullOrEmpty(sPosName))
      {
        oSupplyChainTradeLineItemType.SpecifiedTradeProduct.Name = new TextType() { Value = sPosName };
      }

      String sPosText = oPos.oMember.get_sProp("PosText");
      if (!String.IsNullOrEmpty(sPosText))
      {
        // The position text is stored as HTML and is reduced to plain text. If nothing is left
        // after conversion, no description is written.
        sPosText = StringFunctions.gsConvertHTML2Plain(sPosText);
        if (!String.IsNullOrEmpty(sPosText))
          oSupplyChainTradeLineItemType.SpecifiedTradeProduct.Description = new TextType() { Value = sPosText };
      }

      // name2 becomes the only line note, with subject code "AAA". When name2 is empty,
      // IncludedNote is set to null.
      String name2 = oPos.oMember.get_sProp("name2");
      if (!String.IsNullOrEmpty(name2))
      {
        oNotes = new NoteType[1];
        oNotes[0] = new NoteType() { Content = new TextType() { Value = name2 }, SubjectCode = new CodeType() { Value = "AAA" } };
      }
      oSupplyChainTradeLineItemType.AssociatedDocumentLineDocument.IncludedNote = oNotes;



      decimal cQuantity = oPos.oMember.get_cProp("Quantity");
      int lPriceDecimals = oPos.oMember.get_lProp("PriceDecimals");
      decimal cTurnover = oPos.oMember.get_cProp("Turnover");
      decimal cPrice = oPos.oMember.get_cProp("Price");
      decimal cPriceUnit = oPos.oMember.get_cProp("PriceUnit");
      String sPriceBaseUnit = oPos.oMember.get_sProp("PriceBaseUnit");

      // A PriceUnit of 0 is treated as 1, so the basis quantity on both price blocks is never
      // zero.
      if (cPriceUnit == 0)
      {
        cPriceUnit = 1;
      }
      String sPriceUnitCode = null;
      if (!String.IsNullOrEmpty(sPriceBaseUnit))
      {
        // Looks up the CII unit code for the price base unit in tdUnits. If no row matches, the
        // code stays null and the basis quantity carries no unitCode.
        sPriceUnitCode = DataMethods.gsGetDBValue(oClientInfo, "UnitCode", "tdUnits", "UnitName=" + sPriceBaseUnit.gs2Sql(), null, wfEnumDataSources.wfDataSourceClient);
      }
      decimal cPriceS = oPos.oMember.get_cProp("PriceS");
      decimal cDiscountS = oPos.oMember.get_cProp("DiscountS");
      decimal cDiscount = oPos.oMember.get_cProp("Discount");
      int lTaxKey = oPos.oMember.get_lProp("TaxKey");
      String sUnit = oPos.oMember.get_sProp("Unit");

      // When Fincancials is set, the billed quantity is negated, and the line total is negated
      // further down. Prices keep their sign.
      if (oOrder.oMember.get_lProp("Fincancials") > 0)
      {
        cQuantity = -cQuantity;
      }
      // If the position unit has no known quantity unit code, no BilledQuantity is written.
      String sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);


      decimal cTaxRate = 0;
      // The line settlement is always created. ApplicableTradeTax is set only when the tax key is
      // positive and its category code parses.
      oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement = new LineTradeSettlementType();
      if (lTaxKey > 0)
      {
        cTaxRate = dorrador.Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
        TaxCategoryCodeContentType oTaxCategoryCodeContentType;
        if (Enum.TryParse(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxRate), out oTaxCategoryCodeContentType))
        {
          TradeTaxType oTradeTax = new TradeTaxType()
          {
            TypeCode = new TaxTypeCodeType() { Value = TaxTypeCodeContentType.VAT },
            CategoryCode = new TaxCategoryCodeType() { Value = oTaxCategoryCodeContentType },
            RateApplicablePercent = new PercentType() { Value = cTaxRate }
          };
          oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement.ApplicableTradeTax = new TradeTaxType[1];
          oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement.ApplicableTradeTax[0] = oTradeTax;
        }
      }


      // The gross price carries the undiscounted Price per PriceUnit.
      TradePriceType oTradePriceTypeG = new TradePriceType();

      oTradePriceTypeG.ChargeAmount = new AmountType() { Value = cPrice, currencyID = null };
      oTradePriceTypeG.BasisQuantity = new QuantityType() { Value = cPriceUnit, unitCode = sPriceUnitCode };

      // A non-zero Discount adds one allowance/charge to the gross price. A negative percentage
      // sets ChargeIndicator to true, so the entry becomes a charge.
      if (cDiscount != 0)
      {
        TradeAllowanceChargeType oTradeAllowanceCharge = new TradeAllowanceChargeType();
        oTradeAllowanceCharge.CalculationPercent = new PercentType() { Value = cDiscount };
        oTradeAllowanceCharge.ChargeIndicator = new IndicatorType() { Item = cDiscount < 0 };
        oTradeAllowanceCharge.BasisAmount = new AmountType() { Value = cPrice, currencyID = null };

        // With Price 50 and Discount 10 the ActualAmount is 5. With Discount -5 it is -2.5 and the
        // entry is a charge.
        decimal cTotalAmount = cDiscount * cPrice / 100;
        oTradeAllowanceCharge.ActualAmount = new AmountType() { Value = cTotalAmount, currencyID = null };
        oTradePriceTypeG.AppliedTradeAllowanceCharge = new TradeAllowanceChargeType[1] { oTradeAllowanceCharge };
      }
      oSupplyChainTradeLineItemType.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice = oTradePriceTypeG;


      // The net price is the gross price reduced by the percentage. Price 50 with Discount 10
      // gives 45; Discount -5 gives 52.5.
      decimal cPriceNet = cPrice * (1 - (cDiscount / 100));
      TradePriceType oTradePriceTypeN = new TradePriceType();
      oTradePriceTypeN.ChargeAmount = new AmountType() { Value = cPriceNet, currencyID = null };
      oTradePriceTypeN.BasisQuantity = new QuantityType() { Value = cPriceUnit, unitCode = sPriceUnitCode };
      oSupplyChainTradeLineItemType.SpecifiedLineTradeAgreement.NetPriceProductTradePrice = oTradePriceTypeN;

      // The line delivery object is created only when a quantity unit code was found. The
      // delivery-note and delivery-event steps further down fill this same object.
      if (!String.IsNullOrEmpty(sQuantityUnitCode))
      {
        oSupplyChainTradeLineItemType.SpecifiedLineTradeDelivery = new LineTradeDeliveryType();
        oSupplyChainTradeLineItemType.SpecifiedLineTradeDelivery.BilledQuantity = new QuantityType() { Value = cQuantity, unitCode = sQuantityUnitCode };
      }


      String sProductNumber = oPos.oMember.get_sProp("ProductNumber");
      String sReferenceNumber = oPos.oMember.get_sProp("ReferenceNumber");


      // Seller and buyer product IDs are written only when the position carries ProductNumber and
      // ReferenceNumber values.
      if (sProductNumber.bIsNotNullOrEmpty())
        oSupplyChainTradeLineItemType.SpecifiedTradeProduct.SellerAssignedID = new IDType() { Value = sProductNumber };
      if (!String.IsNullOrEmpty(sReferenceNumber))
      {
        oSupplyChainTradeLineItemType.SpecifiedTradeProduct.BuyerAssignedID = new IDType() { Value = sReferenceNumber };
      }

      // Returns null when the position has no variants, which leaves IncludedReferencedProduct
      // empty.
      oSupplyChainTradeLineItemType.SpecifiedTradeProduct.IncludedReferencedProduct = mAddReferencedProductItems(oClientInfo, oPos, oOrder.oMember.get_lProp("CustomerID"));

      oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation = new TradeSettlementLineMonetarySummationType();
      var oLineMonetarySummation = oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation;
      // The line total is PriceS plus DiscountS. PriceS 100 with DiscountS -10 gives 90, and with
      // Fincancials set it becomes -90. mAddMonetarySummation adds these values into the header
      // line total.
      decimal cLineTotalAmount = cPriceS + cDiscountS;
      decimal cTotalAllowanceChargeAmount = cDiscountS;
      if (oOrder.oMember.get_lProp("Fincancials") > 0)
      {
        cLineTotalAmount = -cLineTotalAmount;
        cTotalAllowanceChargeAmount = -cTotalAllowanceChargeAmount;
      }
      oLineMonetarySummation.LineTotalAmount = new AmountType() { Value = cLineTotalAmount, currencyID = null };

      DateTime dtDeliveryDate = oPos.oMember.get_dtProp("DeliveryDate");
      // The first lookup has no WHERE text; all filters sit in the join. It finds the number of an
      // order with type initials 'LS' that holds a position sharing this position's MainPosID.
      String sOrderOutgoingNumber = DataMethods.gsGetDBValue(oClientInfo, "so.OrderNumber",
        "tdSalesOrders so INNER JOIN tdSalesOrderPos sop ON sop.OrderID=so.OrderID AND OrderTypeInitials='LS' AND sop.MainPosID=" + oPos.oMember.get_lProp("MainPosID").ToString(), "", "", wfEnumDataSources.wfDataSourceClient);
      if (String.IsNullOrWhiteSpace(sOrderOutgoingNumber))
      {
        // If there is no such order, any order whose type has StateOutput 2 or 3 and shares the
        // MainPosID is used instead.
        sOrderOutgoingNumber = DataMethods.gsGetDBValue(oClientInfo, "so.OrderNumber",
          "tdSalesOrders so INNER JOIN tdSalesOrderTypes t ON t.OrderType=so.OrderType AND t.StateOutput IN (2,3) INNER JOIN tdSalesOrderPos sop ON sop.OrderID=so.OrderID AND sop.MainPosID=" + oPos.oMember.get_lProp("MainPosID").ToString(),
          "", "", wfEnumDataSources.wfDataSourceClient);
      }
      if (!String.IsNullOrWhiteSpace(sOrderOutgoingNumber))
      {
        oSupplyChainTradeLineItemType.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument = new ReferencedDocumentType() { IssuerAssignedID = new IDType() { Value = sOrderOutgoingNumber } };
      }
      // The position delivery date is written as an actual delivery event, as a yyyyMMdd string
      // with format "102". DateTime.MinValue means no date, and then no event is written.
      if (dtDeliveryDate > DateTime.MinValue)
      {
        oSupplyChainTradeLineItemType.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent = new SupplyChainEventType()
        {
          OccurrenceDateTime = new DateTimeType() { Item = new DateTimeTypeDateTimeString() { Value = dtDeliveryDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format="102" } }
        };
      }


      return oSupplyChainTradeLineItemType;
    }

    /// <summary>
    /// Lists the variants of a variant product as referenced products. It returns null when the
    /// position has no product, no variants flag, or no variant with a name.
    /// </summary>
    private ReferencedProductType[] mAddReferencedProductItems(ClientInfo oClientInfo, SalesOrderPos oPos, int lCustomerID)
    {
      int lProductID = oPos.oMember.get_lProp("ProductID");
      bool bHasVariants = oPos.oMember.get_bProp("HasVariants");
      if (lProductID == 0 || !bHasVariants)
      {
        return null;
      }

      String sUnit = oPos.oMember.get_sProp("Unit");
      String sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);

      List<ReferencedProductType> oReferencedProductTypes = new List<ReferencedProductType>();
      // The helper type resolves the name, description and global ID of each variant for the given
      // customer. Variants whose name resolves to empty are skipped.
      foreach (SalesOrderPosVar oPosVar in oPos.Variants)
      {
        ZUGFeRDHelper.ReferencedProductType referencedProductType = new ZUGFeRDHelper.ReferencedProductType(oClientInfo, lCustomerID, oPos, oPosVar);
        if (!String.IsNullOrEmpty(referencedProductType.Name))
        {
          ReferencedProductType oReferencedProduct = new ReferencedProductType();
          // Every variant quantity uses the parent position's quantity unit code, which may be
          // empty when the unit has no mapping.
          oReferencedProduct.UnitQuantity = new QuantityType()
          {
            unitCode = sQuantityUnitCode,
            Value = oPosVar.oMember.get_cProp("Quantity")
          };

          oReferencedProduct.Name = new TextType() { Value = referencedProductType.Name };
          // The description is written only when it differs from the name, so the same text never
          // appears twice.
          if (!String.IsNullOrEmpty(referencedProductType.Description) && referencedProductType.Name != referencedProductType.Description)
          {
            oReferencedProduct.Description = new TextType() { Value = referencedProductType.Description };
          }
          // A global ID is copied only when the helper reports the key "0160"; IDs under any other
          // key are dropped.
          if (!String.IsNullOrEmpty(referencedProductType.GlobalID.Value) && referencedProductType.GlobalID.Key == "0160")
          {
            oReferencedProduct.GlobalID = new IDType() { Value = referencedProductType.GlobalID.Value, schemeID = "0160"  };
          }
          oReferencedProductTypes.Add(oReferencedProduct);
        }
      }

      // An empty result is returned as null rather than an empty array.
      if (oReferencedProductTypes.Count > 0)
      {
        return oReferencedProductTypes.ToArray();
      }
      return null;
    }

    /// <summary>
    /// Creates the header settlement: currency, payment reference, invoicee, payment means, tax
    /// breakdown and payment terms.
    /// </summary>
    private void mAddApplicableSupplyChainTradeSettlement(ClientInfo oClientInfo, SalesOrder oOrder)
    {
      String sCurrUnit = oOrder.oMember.get_sProp("CurrUnit");
      // The settlement object is replaced here. mHandlePositions, which runs later, stores header
      // allowances on this new object.
      CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement = new HeaderTradeSettlementType();
      var oHeaderTradeSettlement = CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement;

      CurrencyCodeContentType oCurrencyCode;
      // If CurrUnit does not match a CurrencyCodeContentType member, InvoiceCurrencyCode stays
      // null and the CurrUnit property later returns an empty string.
      if (Enum.TryParse(sCurrUnit, out oCurrencyCode))
      {
        oHeaderTradeSettlement.InvoiceCurrencyCode = new CurrencyCodeType() { Value = oCurrencyCode };
      }
      // An order without an OrderDate uses its BookingDate, the same fallback as in
      // mAddHeaderExchangedDocument.
      DateTime dtOrderDate = oOrder.oMember.get_dtProp("OrderDate");
      if (dtOrderDate == DateTime.MinValue)
      {
        dtOrderDate = oOrder.oMember.get_dtProp("BookingDate");
      }



      // The payment reference is the order number, one space, then the eight-digit yyyyMMdd date.
      oHeaderTradeSettlement.PaymentReference = new TextType() { Value = oOrder.oMember.get_sProp("OrderNumber") + " " + dtOrderDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture) };

      // When the order names an invoice recipient, that customer is identified by the address DUNS
      // number under scheme "0060". Without a DUNS number the customer number is used as a plain
      // ID, and if that is empty too, no party is created here.
      int lInvoiceTo = oOrder.oMember.get_lProp("InvoiceTo");
      if (lInvoiceTo != 0)
      {
        String sDUNS = DataMethods.gsGetDBValue(oClientInfo, "a.DUNSNumber", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID", "c.CustomerID=" + lInvoiceTo.ToString(), "", wfEnumDataSources.wfDataSourceClient);
        if (String.IsNullOrEmpty(sDUNS))
        {
          String sCustomerNumber = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", wfEnumDataSources.wfDataSourceClient);
          if (!String.IsNullOrEmpty(sCustomerNumber))
          {
            oHeaderTradeSettlement.InvoiceeTradeParty = new TradePartyType() { ID = new IDType[1] { new IDType() { Value = sCustomerNumber } } };
          }
        }
        else
        {
          oHeaderTradeSettlement.InvoiceeTradeParty = new TradePartyType() { GlobalID = new IDType[1] { new IDType() { Value = sDUNS, schemeID = "0060"  } } };
        }
      }

      // A PA name creates the invoicee party if the previous step did not, then sets its name and
      // an address read with the "PA" prefix.
      String sPAName = ZUGFeRDHelper.sGetName(oOrder.oMember.get_sProp("PAName1"), oOrder.oMember.get_sProp("PAName2"));
      if (!String.IsNullOrEmpty(sPAName))
      {
        if (oHeaderTradeSettlement.InvoiceeTradeParty == null)
        {
          oHeaderTradeSettlement.InvoiceeTradeParty = new TradePartyType();
        }
        oHeaderTradeSettlement.InvoiceeTradeParty.Name = new TextType() { Value = sPAName };
        this.mSetPostalTradeAddress(oClientInfo, oHeaderTradeSettlement.InvoiceeTradeParty, oOrder.oMember, "PA");
      }

      // Apart from returning the payment means, this call can also write a single-entry payment
      // terms array, which mAddSpecifiedTradePaymentTerms may replace below.
      TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType = this.mGetTradeSettlementPaymentMeans(oClientInfo, oOrder, sCurrUnit);
      if (oTradeSettlementPaymentMeansType == null)
      {
        // With no payment means the array is set explicitly to null instead of a one-element array
        // holding null.
        oHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans = null;
      }
      else
      {
        oHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans = new TradeSettlementPaymentMeansType[1] { oTradeSettlementPaymentMeansType };
      }
      // Returns an array, possibly empty, of tax entries merged by category and rate. The monetary
      // summation later compares its total against the order's tax sum.
      oHeaderTradeSettlement.ApplicableTradeTax = this.mGetApplicableTradeTax(oClientInfo, oOrder);

      // Runs after the payment means call. Its array replaces the one written there only when at
      // least one term was produced.
      this.mAddSpecifiedTradePaymentTerms(oClientInfo, oOrder);
    }

    /// <summary>
    /// Writes the header totals. Line and allowance totals come from the tree; gross and tax come
    /// from the order, with a small correction taken from the tax breakdown.
    /// </summary>
    private void mAddMonetarySummation(ClientInfo oClientInfo, SalesOrder oOrder)
    {
      SupplyChainTradeTransactionType oSupplyChainTradeTransaction = mDocument.SupplyChainTradeTransaction;
      String sCurrUnit = oOrder.oMember.get_sProp("CurrUnit");
      decimal cSumGross = oOrder.oMember.get_cProp("OrderSumGross");
      decimal cTaxSum = oOrder.oMember.get_cProp("TaxSum");
      // With Fincancials set, gross and tax are negated before the net amount is derived, so all
      // three keep the same sign.
      if (oOrder.oMember.get_lProp("Fincancials") > 0)
      {
        cTaxSum = -cTaxSum;
        cSumGross = -cSumGross;
      }
      // Net is always gross minus tax. For gross 119.00 and tax 19.00 it is 100.00.
      decimal cSumNetto = cSumGross - cTaxSum;

      // If the rounded tax breakdown differs from the order tax by less than 0.05, the breakdown
      // wins and gross is recomputed from the unchanged net. Tax 19.00 against a breakdown of
      // 19.02 gives tax 19.02 and gross 119.02. A difference of 0.05 or more keeps the order
      // values. An empty breakdown sums to 0.
      if (oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.ApplicableTradeTax != null)
      {
        decimal cLocalTaxSum = 0;
        foreach (TradeTaxType oTradeTaxType in oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.ApplicableTradeTax)
        {
          if (oTradeTaxType.CalculatedAmount != null)
            cLocalTaxSum += oTradeTaxType.CalculatedAmount.Value;
        }
        if (cLocalTaxSum != cTaxSum)
        {
          if (Math.Abs(cTaxSum - cLocalTaxSum) < (decimal)0.05)
          {
            cTaxSum = cLocalTaxSum;
            cSumGross = cSumNetto + cTaxSum;
          }
        }
      }

      // The line total is the sum of every line item's LineTotalAmount, which mGetProductPosition
      // always sets.
      decimal cLineTotalSum = 0;
      decimal cChargeTotalSum = 0;
      decimal cAllowanceTotalSum = 0;

      if (oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null)
      {
        foreach (SupplyChainTradeLineItemType oSupplyChainTradeLineItemType in oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
        {
          if (oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement != null && oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null)
          {
            cLineTotalSum += oSupplyChainTradeLineItemType.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
          }
        }
      }
      // Header entries with ChargeIndicator true count as charges; all others, including ones
      // without an indicator, count as allowances. Entries without an ActualAmount are ignored.
      if (oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge != null)
      {
        foreach (TradeAllowanceChargeType oTradeAllowanceChargeType in oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge)
        {
          if (oTradeAllowanceChargeType.ActualAmount != null)
          {
            if (oTradeAllowanceChargeType.ChargeIndicator != null && oTradeAllowanceChargeType.ChargeIndicator.Item)
            {
              cChargeTotalSum += oTradeAllowanceChargeType.ActualAmount.Value;
            }
            else
            {
              cAllowanceTotalSum += oTradeAllowanceChargeType.ActualAmount.Value;
            }
          }
        }
      }
      // The sign is dropped only after summing. Allowances of 10 and 5 give 15, and so do -10 and
      // -5.
      cChargeTotalSum = Math.Abs(cChargeTotalSum);
      cAllowanceTotalSum = Math.Abs(cAllowanceTotalSum);

      oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation = new TradeSettlementHeaderMonetarySummationType();
      var oHeaderMonetarySummation = oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation;

      oHeaderMonetarySummation.LineTotalAmount = new AmountType() { Value = cLineTotalSum, currencyID = null };
      oHeaderMonetarySummation.ChargeTotalAmount = new AmountType() { Value = cChargeTotalSum, currencyID = null };
      oHeaderMonetarySummation.AllowanceTotalAmount = new AmountType() { Value = cAllowanceTotalSum, currencyID = null };

      // Only TaxTotalAmount carries the currency ID; every other amount is written without one.
      // GrandTotalAmount relies on that when it also accepts amounts whose currencyID is null.
      oHeaderMonetarySummation.TaxBasisTotalAmount = new AmountType[1] { new AmountType() { Value = cSumNetto, currencyID = null } };
      oHeaderMonetarySummation.GrandTotalAmount = new AmountType[1] { new AmountType() { Value = cSumGross, currencyID = null } };
      oHeaderMonetarySummation.TaxTotalAmount = new AmountType[1] { new AmountType() { Value = cTaxSum, currencyID = sCurrUnit } };

      // Nothing is treated as prepaid, so the amount due always equals the gross total.
      oHeaderMonetarySummation.TotalPrepaidAmount = new AmountType() { Value = Convert.ToDecimal(0), currencyID = null };
      oHeaderMonetarySummation.DuePayableAmount = new AmountType() { Value = cSumGross, currencyID = null };
    }

    /// <summary>
    /// Builds payment terms from every order payment. Each payment yields up to three entries: net
    /// target, first discount stage and second discount stage.
    /// </summary>
    private void mAddSpecifiedTradePaymentTerms(ClientInfo oClientInfo, SalesOrder oOrder)
    {
      List<TradePaymentTermsType> oTradePaymentTermsTypes = new List<TradePaymentTermsType>();

      String sCurrUnit = oOrder.oMember.get_sProp("CurrUnit");
      DateTime dtBookingDate = oOrder.oMember.get_dtProp("BookingDate");
      decimal cSumGross = oOrder.oMember.get_cProp("OrderSumGross");

      // Terms from all payments go into one list, in payment order.
      foreach (SalesOrderPayment oPayment in oOrder.Payments)
      {
        int lPaymentTarget = oPayment.oMember.get_lProp("PaymentTarget");
        int lCashDiscountDuration1 = oPayment.oMember.get_lProp("CashDiscountDuration1");
        int lCashDiscountDuration2 = oPayment.oMember.get_lProp("CashDiscountDuration2");
        decimal cCashDiscountPercent1 = oPayment.oMember.get_cProp("CashDiscountPercent1");
        decimal cCashDiscountPercent2 = oPayment.oMember.get_cProp("CashDiscountPercent2");
        decimal cPaySum = oPayment.oMember.get_cProp("PaymentSum");
        TradePaymentTermsType oTradePaymentTermsType;

        // A payment without a valuta date counts from the order's booking date.
        DateTime dtValutaDate = oPayment.oMember.get_dtProp("ValutaDate");
        if (dtValutaDate == DateTime.MinValue)
        {
          dtValutaDate = dtBookingDate;
        }

        int lPaymentCondition = oPayment.oMember.get_lProp("PaymentCondition");
        String sConditionShortDesc=null;
        TextType oStatementText = null;
        // The "ConditionDesc" column is read into sConditionShortDesc and "ConditionShortDesc"
        // into oStatementText; the statement text takes precedence wherever both exist.
        if (lPaymentCondition > 0)
        {
          sConditionShortDesc = DataMethods.gsGetDBValue(oClientInfo, "ConditionDesc", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", wfEnumDataSources.wfDataSourceClient);
          String sConditionShortDesc2 = DataMethods.gsGetDBValue(oClientInfo, "ConditionShortDesc", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", wfEnumDataSources.wfDataSourceClient);
          if (!String.IsNullOrEmpty(sConditionShortDesc2))
          {
            oStatementText = new TextType() { Value = sConditionShortDesc2 };
          }
        }
        // When the payment has no target and no discount durations, a term is written only if some
        // condition text exists. Its due date is then the valuta date itself.
        if (lPaymentTarget <= 0 && lCashDiscountDuration1 <= 0 && lCashDiscountDuration2 <= 0)
        {
          if (!String.IsNullOrEmpty(sConditionShortDesc) || oStatementText != null)
          {
            oTradePaymentTermsType = new TradePaymentTermsType();
            if (oStatementText != null)
            {
              oTradePaymentTermsType.Description = oStatementText;
            }
            else
            {
              oTradePaymentTermsType.Description = new TextType() { Value = sConditionShortDesc };
            }
            oTradePaymentTermsType.DueDateDateTime = new DateTimeType() { Item = new DateTimeTypeDateTimeString() { Value = dtValutaDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format="102"} };
            // A partial amount is written only when the payment sum is non-zero and differs from
            // the order's gross sum, so a single full payment carries no partial amount.
            if (cPaySum != 0 && cPaySum != cSumGross)
            {
              oTradePaymentTermsType.PartialPaymentAmount = new AmountType() { Value = cPaySum, currencyID = null };   //referenziert bei mehreren Zahlungsterminen, welcher Teil des Rechnungsbetrag gemeint ist
            }
            oTradePaymentTermsTypes.Add(oTradePaymentTermsType);
          }
        }
        else
        {
          if (lPaymentTarget > 0)
          {
            oTradePaymentTermsType = new TradePaymentTermsType();
            DateTimeTypeDateTimeString dt = new DateTimeTypeDateTimeString();
            // The due date is the valuta date plus PaymentTarget days. A target of 30 puts it 30
            // days after the valuta date.
            dt.SetDate(DataTypeFunctions.DateAdd("d", lPaymentTarget, dtValutaDate));
            oTradePaymentTermsType.DueDateDateTime = new DateTimeType() { Item = dt };

            if (cPaySum != 0 && cPaySum != cSumGross)
            {
              //Ratenzahlung 
              oTradePaymentTermsType.PartialPaymentAmount = new AmountType() { Value = cPaySum, currencyID = null };   //referenziert bei mehreren Zahlungsterminen, welcher Teil des Rechnungsbetrag gemeint ist
            }

            // The net stage is expressed as a discount term with 0 percent over the target period.
            TradePaymentDiscountTermsType tradePaymentDiscountTermsType = mGetTradePaymentDiscountTerm(lPaymentTarget, 0); //netto

            // The basis date is written only when the valuta date differs from the booking date.
            // Otherwise the period counts from the document date implied by the terms.
            if (dtValutaDate != dtBookingDate)
            {
              dt = new DateTimeTypeDateTimeString();
              dt.SetDate(dtValutaDate);
              tradePaymentDiscountTermsType.BasisDateTime = new DateTimeType() { Item = dt };
            }

            oTradePaymentTermsType.ApplicableTradePaymentDiscountTerms = tradePaymentDiscountTermsType;

            if (oStatementText != null)
            {
              oTradePaymentTermsType.Description = oStatementText;
            }
            else
            {
              // Without a condition text, a translated default such as "30 Tage netto" is used.
              oTradePaymentTermsType.Description = new TextType() { Value = Dictionary.gsTranslate(oClientInfo, string.Format("{0} Tage netto", lPaymentTarget)) };
            }

            oTradePaymentTermsTypes.Add(oTradePaymentTermsType);
          }
          // The first discount stage uses its own duration and percentage. With 10 days and 2
          // percent the due date is the valuta date plus 10 days and the term carries 2 percent.
          if (lCashDiscountDuration1 > 0)
          {
            oTradePaymentTermsType = new TradePaymentTermsType();

            DateTimeTypeDateTimeString dt = new DateTimeTypeDateTimeString();
            dt.SetDate(DataTypeFunctions.DateAdd("d", lCashDiscountDuration1, dtValutaDate));
            oTradePaymentTermsType.DueDateDateTime = new DateTimeType() { Item = dt };

            if (cPaySum != 0 && cPaySum != cSumGross)
            {
              //Ratenzahlung 
              oTradePaymentTermsType.PartialPaymentAmount = new AmountType() { Value = cPaySum, currencyID = null };   //referenziert bei mehreren Zahlungsterminen, welcher Teil des Rechnungsbetrag gemeint ist
            }

            TradePaymentDiscountTermsType tradePaymentDiscountTermsType = mGetTradePaymentDiscountTerm(lCashDiscountDuration1, cCashDiscountPercent1);
            if (dtValutaDate != dtBookingDate)
            {
              dt = new DateTimeTypeDateTimeString();
              dt.SetDate(dtValutaDate);
              tradePaymentDiscountTermsType.BasisDateTime = new DateTimeType() { Item = dt };
            }
            oTradePaymentTermsType.ApplicableTradePaymentDiscountTerms = tradePaymentDiscountTermsType;

            if (oStatementText != null)
            {
              oTradePaymentTermsType.Description = oStatementText;
            }
            else
            {
              // The percentage is formatted with one decimal place using the current culture,
              // followed by the day count.
              oTradePaymentTermsType.Description = new TextType() { Value = Dictionary.gsTranslate(oClientInfo, string.Format("{0}% bei Zahlung innerhalb {1} Tagen nach Rechnungsdatum", cCashDiscountPercent1.ToString("F1"), lCashDiscountDuration1)) };
            }

            oTradePaymentTermsTypes.Add(oTradePaymentTermsType);
          }
          // The second discount stage repeats the same steps with duration 2 and percent 2.
          if (lCashDiscountDuration2 > 0)
          {
            oTradePaymentTermsType = new TradePaymentTermsType();

            DateTimeTypeDateTimeString dt = new DateTimeTypeDateTimeString();
            dt.SetDate(DataTypeFunctions.DateAdd("d", lCashDiscountDuration2, dtValutaDate));
            oTradePaymentTermsType.DueDateDateTime = new DateTimeType() { Item = dt };

            if (cPaySum != 0 && cPaySum != cSumGross)
            {
              //Ratenzahlung 
              oTradePaymentTermsType.PartialPaymentAmount = new AmountType() { Value = cPaySum, currencyID = null };   //referenziert bei mehreren Zahlungsterminen, welcher Teil des Rechnungsbetrag gemeint ist
            }
            TradePaymentDiscountTermsType tradePaymentDiscountTermsType = mGetTradePaymentDiscountTerm(lCashDiscountDuration2, cCashDiscountPercent2);
            if (dtValutaDate != dtBookingDate)
            {
              dt = new DateTimeTypeDateTimeString();
              dt.SetDate(dtValutaDate);
              tradePaymentDiscountTermsType.BasisDateTime = new DateTimeType() { Item = dt };
            }

            oTradePaymentTermsType.ApplicableTradePaymentDiscountTerms = tradePaymentDiscountTermsType;

            if (oStatementText != null)
            {
              oTradePaymentTermsType.Description = oStatementText;
            }
            else
            {
              oTradePaymentTermsType.Description = new TextType() { Value = Dictionary.gsTranslate(oClientInfo, string.Format("{0}% bei Zahlung innerhalb {1} Tagen nach Rechnungsdatum", cCashDiscountPercent2.ToString("F1"), lCashDiscountDuration2)) };
            }

            oTradePaymentTermsTypes.Add(oTradePaymentTermsType);
          }
        }
      }
      // With no terms the existing array is kept, which may be the one written by
      // mGetTradeSettlementPaymentMeans.
      if (oTradePaymentTermsTypes.Count > 0)
        CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms = oTradePaymentTermsTypes.ToArray();
    }

    /// <summary>
    /// Wraps a day count and a percentage in a discount term whose period unit is "DAY". A
    /// percentage of 0 is used for the plain net target.
    /// </summary>
    private TradePaymentDiscountTermsType mGetTradePaymentDiscountTerm(int lCashDiscountDuration, decimal cCashDiscountPercent)
    {
      TradePaymentDiscountTermsType oTradePaymentDiscountTerm = new TradePaymentDiscountTermsType()
      {
        BasisPeriodMeasure = new MeasureType() { unitCode = "DAY", Value = lCashDiscountDuration },
        CalculationPercent = new PercentType() { Value = cCashDiscountPercent }
      };
      return oTradePaymentDiscountTerm;
    }

    /// <summary>
    /// Turns the order's tax lines into the header tax breakdown and merges lines that share the
    /// same category and rate.
    /// </summary>
    private TradeTaxType[] mGetApplicableTradeTax(ClientInfo oClientInfo, SalesOrder oOrder)
    {
      bool bNegativInvoice = oOrder.oMember.get_lProp("Fincancials") > 0;
      bool bPriceType = oOrder.oMember.get_bProp("PriceType");
      List<TradeTaxType> oTradeTaxTypes = new List<TradeTaxType>();
      foreach (SalesOrderTax oTax in oOrder.Taxes)
      {
        TaxCategoryCodeContentType bTaxCategoryCodeContentType;
        // Tax lines whose category code does not parse into the enum are left out of the breakdown
        // entirely.
        if (Enum.TryParse(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, oTax.lTaxKey, oTax.cTaxRate), out bTaxCategoryCodeContentType))
        {
          decimal cTaxBase = oTax.cTaxBase;
          decimal cTaxValue = oTax.cTaxValue;
          {
            // With Fincancials set, base and value are negated, matching the sign of the header
            // totals.
            if (bNegativInvoice)
            {
              cTaxBase = -cTaxBase;
              cTaxValue = -cTaxValue;
            }

            // For gross-price orders the base still contains the tax, so it is reduced by the
            // value. A base of 119 with a value of 19 gives a net base of 100.
            if (bPriceType)
            {
              cTaxBase -= cTaxValue;
            }

            // Looks for an entry already written with the same category and the exact same rate.
            TradeTaxType oTradeTax = this.mGetFirstTaxType(oTradeTaxTypes, bTaxCategoryCodeContentType, oTax.cTaxRate);
            if (oTradeTax == null)
            {
              // The stored tax value is discarded and recomputed from the base, rounded to 2
              // places away from zero. A base of 100 at 19 percent gives 19.00.
              cTaxValue = decimal.Round(cTaxBase * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
              oTradeTax = new TradeTaxType()
              {
                TypeCode = new TaxTypeCodeType() { Value = TaxTypeCodeContentType.VAT },
                CategoryCode = new TaxCategoryCodeType() { Value = bTaxCategoryCodeContentType },
                RateApplicablePercent = new PercentType() { Value = oTax.cTaxRate },
                BasisAmount = new AmountType() { Value = cTaxBase, currencyID = null },
                CalculatedAmount = new AmountType() { Value = cTaxValue, currencyID = null },
              };
              oTradeTaxTypes.Add(oTradeTax);
            }
            else
            {
              // A merged entry adds the new base and recomputes the tax from the combined base.
              // Bases 33.33 and 33.34 at 19 percent give 66.67 and a tax of 12.67.
              oTradeTax.BasisAmount.Value += cTaxBase;
              cTaxValue = decimal.Round(oTradeTax.BasisAmount.Value * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
              oTradeTax.CalculatedAmount.Value = cTaxValue;
            }
          }
        }
      }
      // An order without tax lines yields an empty array, not null, so the tolerance check in
      // mAddMonetarySummation still runs and compares against 0.
      return oTradeTaxTypes.ToArray();
    }

    /// <summary>
    /// Linear search returning the first entry with equal category and rate, or null. The rate is
    /// compared with exact decimal equality.
    /// </summary>
    private TradeTaxType mGetFirstTaxType(List<TradeTaxType> oTradeTaxTypes, TaxCategoryCodeContentType oCategoryCode, decimal cTaxRate)
    {
      foreach (TradeTaxType oTradeTax in oTradeTaxTypes)
      {
        if (oTradeTax.CategoryCode.Value == oCategoryCode && oTradeTax.RateApplicablePercent.Value == cTaxRate)
        {
          return oTradeTax;
        }
      }
      return null;
    }

    /// <summary>
    /// Derives the payment means from the order's default payment and its collection type, and can
    /// also write a single payment-terms entry. It returns null when no means can be built.
    /// </summary>
    private TradeSettlementPaymentMeansType mGetTradeSettlementPaymentMeans(ClientInfo oClientInfo, SalesOrder oOrder, string sCurrUnit)
    {
      TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType = null;
      SalesOrderPayments oPayments = oOrder.Payments;

      // An order without payments gets neither payment means nor terms from this method.
      if (oPayments.lCount() > 0)
      {
        SalesOrderPayment oPayment = oPayments.oDefaultPayment;

        DynamicObject oSEPAMandat = null;
        // Reads the collection type row of the default payment. A missing row leaves the means
        // null, though the terms block below still runs.
        Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCollectionTypes", "CollectionTypeID=" + oPayment.oMember.get_sProp("CollectionType").gs2Sql(), "", "", wfEnumDataSources.wfDataSourceClient);
        if (!oRS.EOF)
        {
          int lXInvoiceCode = oRS.get_Item("XInvoiceCode").lValue;
          bool bXInvoiceAddBankData = oRS.get_Item("XInvoiceAddBankData").bValue;

          if (lXInvoiceCode > 0)
          {
            PaymentMeansCodeContentType oPaymentCode;
            // The numeric code from XInvoiceCode is turned into the enum name "Item" followed by
            // the number. A code that is not in the enum yields no means.
            if (Enum.TryParse("Item" + lXInvoiceCode.ToString(), out oPaymentCode))
            {
              oTradeSettlementPaymentMeansType = new TradeSettlementPaymentMeansType();
              oTradeSettlementPaymentMeansType.Information = new TextType() { Value = oRS.get_Item("CollectionTypeDesc").sValue };
              oTradeSettlementPaymentMeansType.TypeCode = new PaymentMeansCodeType() { Value = oPaymentCode };
              // Bank or card details are added only when the collection type asks for them.
              if (bXInvoiceAddBankData)
              {
                if (lXInvoiceCode == 48) //karte
                {
                  // Only the first six characters of the card number are written as the card ID,
                  // together with the holder name.
                  String sCardID = StringFunctions.Left(oPayment.oMember.get_sProp("CreditCardNumber"), 6);
                  String sCardholderName = oPayment.oMember.get_sProp("CreditCardHolder");
                  oTradeSettlementPaymentMeansType.ApplicableTradeSettlementFinancialCard = new TradeSettlementFinancialCardType() { ID = new IDType() { Value = sCardID }, CardholderName = new TextType() { Value = sCardholderName } };
                }
                else if (oRS.get_Item("DebitAdviceAllowed").bValue && (lXInvoiceCode == 49 || lXInvoiceCode == 59)) //lastschrift
                {
                  //ZUGFeRDID 59, SEPA Lastschriftmandat

                  int lCustomerID = oOrder.oMember.get_lProp("CustomerID");
                  // The order's bank data ID is preferred; when it is 0, the payment's own bank
                  // data ID is used.
                  int lBankDataID = oOrder.oMember.get_lProp("BankDataID");
                  if (lBankDataID == 0)
                    lBankDataID = oPayment.oMember.get_lProp("BankDataID");
                  // oSEPAMandat is set only in this branch. The mandate ID further down is added
                  // only when it was set here and a debtor IBAN was written.
                  oSEPAMandat = ZUGFeRDHelper.getCustomerBankData(oClientInfo, lBankDataID, lCustomerID);
                  String sIBAN = oSEPAMandat.get_sProp("BankIBAN");

                  if (!String.IsNullOrEmpty(sIBAN))
                  {
                    oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount = new DebtorFinancialAccountType() { IBANID = new IDType() { Value = oSEPAMandat.get_sProp("BankIBAN") } };
                  }
                }
                else
                {
                  int lDivisionNr = oOrder.oMember.get_lProp("DivisionNr");
                  // In all other cases the seller's own account for the order currency and
                  // division is used. An account object with no properties adds no bank data.
                  DynamicObject oBankAccount = ZUGFeRDHelper.getBankAccount(oClientInfo, sCurrUnit, lDivisionNr);
                  if (oBankAccount.lPropertyCount > 0)
                  {
                    oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount = new CreditorFinancialAccountType();
                    if (oBankAccount.get_sProp("BankAccountOwner").bIsNotNullOrEmpty())
                      oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.AccountName = new TextType() { Value = oBankAccount.get_sProp("BankAccountOwner") };
                    if (oBankAccount.get_sProp("BankIBAN").bIsNotNullOrEmpty())
                      oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID = new IDType() { Value = oBankAccount.get_sProp("BankIBAN") };
                    if (oBankAccount.get_sProp("BankBIC").bIsNotNullOrEmpty())
                    {
                      oTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution = new CreditorFinancialInstitutionType() { BICID = new IDType() { Value = oBankAccount.get_sProp("BankBIC") } };
                    }
                  }
                }
              }
            }
          }
        }

        // The gross total is sign-corrected, so with Fincancials set a positive gross sum turns
        // negative and the terms block is skipped.
        decimal cTotalSalesOrderValue = oOrder.oMember.get_cProp("OrderSumGross");
        if (oOrder.oMember.get_lProp("Fincancials") > 0)
        {
          cTotalSalesOrderValue = -cTotalSalesOrderValue;
        }
        if (cTotalSalesOrderValue > 0)
        {
          int lPaymentCondition = oPayment.oMember.get_lProp("PaymentCondition");
          if (lPaymentCondition > 0)
          {
            // The description uses ConditionDesc and falls back to ConditionShortDesc in the SQL.
            // An empty result writes no terms.
            String oDesc = DataMethods.gsGetDBValue(oClientInfo, "coalesce(ConditionDesc,ConditionShortDesc)", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", wfEnumDataSources.wfDataSourceClient);
            if (!String.IsNullOrEmpty(oDesc))
            {
              TradePaymentTermsType oTradePaymentTermsType = new TradePaymentTermsType() { Description = new TextType() { Value = oDesc } };
              decimal cPaySum = oPayment.oMember.get_cProp("PaymentSum");
              if (cPaySum != 0 && cPaySum != cTotalSalesOrderValue)
              {
                //Ratenzahlung 
                oTradePaymentTermsType.PartialPaymentAmount = new AmountType() { Value = cPaySum, currencyID = null };   //referenziert bei mehreren Zahlungsterminen, welcher Teil des Rechnungsbetrag gemeint ist
              }
              // The mandate ID is attached only when a debtor account was written for a
              // direct-debit code and the customer bank data holds a mandate code.
              if (oTradeSettlementPaymentMeansType != null && oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount != null)
              {
                if (oSEPAMandat != null)
                {
                  //ZUGFeRDID 59, SEPA Lastschriftmandat
                  String sMandatCode = oSEPAMandat.get_sProp("SEPAMandat");
                  if (!String.IsNullOrEmpty(sMandatCode))
                  {
                    oTradePaymentTermsType.DirectDebitMandateID = new IDType() { Value = sMandatCode };
                  }
                }
              }
              List<TradePaymentTermsType> oTradePaymentTermsTypes = new List<TradePaymentTermsType>();
              oTradePaymentTermsTypes.Add(oTradePaymentTermsType);
              // Writes a one-entry terms array. mAddSpecifiedTradePaymentTerms, called afterwards,
              // replaces it whenever that method produces at least one term.
              CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms = oTradePaymentTermsTypes.ToArray();
            }
          }
        }
      }
      return oTradeSettlementPaymentMeansType;
    }

    /// <summary>
    /// Creates the document context. The guideline ID comes from sDocumentContextParameterType, so
    /// derived classes control the profile.
    /// </summary>
    private void mAddGuidelineSpecifiedDocumentContextParameter(DynamicObject oMember)
    {
      CrossIndustryDocumentType.ExchangedDocumentContext = new ExchangedDocumentContextType();
      var oExchangedDocumentContext = CrossIndustryDocumentType.ExchangedDocumentContext;
      oExchangedDocumentContext.GuidelineSpecifiedDocumentContextParameter = new DocumentContextParameterType() { ID = new IDType() { Value = sDocumentContextParameterType } };
      // A non-blank ReferenceText also becomes the business-process ID. mAddReferencedDocuments
      // uses the same field as a fallback buyer order reference.
      String sReferenceText = oMember.get_sProp("ReferenceText");
      if (!string.IsNullOrWhiteSpace(sReferenceText))
      {
        oExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter = new DocumentContextParameterType() { ID = new IDType() { Value = sReferenceText } };
      }
    }

    /// <summary>
    /// Creates the exchanged document header: number, type code, issue date and header/footer
    /// notes.
    /// </summary>
    private void mAddHeaderExchangedDocument(ClientInfo oClientInfo, DynamicObject oMember)
    {
      DateTime dtOrderDate = oMember.get_dtProp("OrderDate");
      if (dtOrderDate == DateTime.MinValue)
      {
        dtOrderDate = oMember.get_dtProp("BookingDate");
      }
      // The document type code is taken from the DocumentCodeContentType column of the order type;
      // it is 0 when no row exists.
      int lDocumentCode = DataMethods.glGetDBValue(oClientInfo, "DocumentCodeContentType", "tdSalesOrderTypes", "OrderType=" + oMember.get_lProp("OrderType").ToString(), 0, wfEnumDataSources.wfDataSourceClient);
      DocumentCodeContentType oDocumentCode;
      // A code of 0, or one that does not parse as "Item" plus the number, falls back to a choice
      // made from the Fincancials flag and the order type.
      if (lDocumentCode == 0 || !Enum.TryParse("Item" + lDocumentCode.ToString(), out oDocumentCode))
      {
        if (oMember.get_lProp("Fincancials") > 0)
        {
          oDocumentCode = DocumentCodeContentType.Item384;
        }
        else
        {
          if (oMember.get_lProp("OrderType") == 24) //Vorauszahlung
          {
            oDocumentCode = DocumentCodeContentType.Item386;
          }
          else if (oMember.get_lProp("OrderType") == 23) //Shopverkauf
          {
            oDocumentCode = DocumentCodeContentType.Item325;
          }
          else if (oMember.get_lProp("OrderType") == 9) //Proformarechnung
          {
            oDocumentCode = DocumentCodeContentType.Item381;
          }
          else
          {
            oDocumentCode = DocumentCodeContentType.Item380;
          }
        }
      }
      // The document ID is the order number, no language is written, and the issue date uses the
      // yyyyMMdd form with format "102".
      CrossIndustryDocumentType.ExchangedDocument = new ExchangedDocumentType()
      {
        ID = new IDType() { Value = oMember.get_sProp("OrderNumber") },
        TypeCode = new DocumentCodeType() { Value = oDocumentCode },
        LanguageID = null,
        IssueDateTime = new DateTimeType()
        {
          Item = new DateTimeTypeDateTimeString() { Value = dtOrderDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format="102" }
        },
      };

      // The header text becomes the first note and the footer text the last. If only a footer
      // exists, it becomes the single note.
      NoteType[] oNotes = null;
      if (oMember.get_sProp("HeaderText").bIsNotNullOrEmpty())
      {
        if (oNotes == null)
          oNotes = new NoteType[1];
        oNotes[0] = new NoteType() { Content = new TextType() { Value = oMember.get_sProp("HeaderText") } };
      }
      if (oMember.get_sProp("FooterText").bIsNotNullOrEmpty())
      {
        if (oNotes == null)
        {
          oNotes = new NoteType[1];
        }
        else
        {
          Array.Resize(ref oNotes, oNotes.Length + 1);
        }
        oNotes[oNotes.GetUpperBound(0)] = new NoteType() { Content = new TextType() { Value = oMember.get_sProp("FooterText") } };
      }
      CrossIndustryDocumentType.ExchangedDocument.IncludedNote = oNotes;
    }

    /// <summary>
    /// Creates SupplyChainTradeTransaction together with the header delivery, the ship-to party and
    /// the delivery event.
    /// </summary>
    private void mAddApplicableSupplyChainTradeDelivery(ClientInfo oClientInfo, DynamicObject oMember)
    {
      // Any existing transaction is replaced, so this must be the first step that touches the
      // transaction.
      CrossIndustryDocumentType.SupplyChainTradeTransaction = new SupplyChainTradeTransactionType();
      CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery = new HeaderTradeDeliveryType();

      var oHeaderTradeDelivery = CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery;
      // Shipping-address names (prefix "SA") are preferred. Without them the main order names and
      // the unprefixed address fields are used. With neither, no ship-to party is written.
      String sSAName = ZUGFeRDHelper.sGetName(oMember.get_sProp("SAName1"), oMember.get_sProp("SAName2"));
      if (!String.IsNullOrEmpty(sSAName))
      {
        oHeaderTradeDelivery.ShipToTradeParty = new TradePartyType();
        oHeaderTradeDelivery.ShipToTradeParty.Name = new TextType() { Value = sSAName };
        mSetPostalTradeAddress(oClientInfo, oHeaderTradeDelivery.ShipToTradeParty, oMember, "SA");
      }
      else
      {
        String sName = ZUGFeRDHelper.sGetName(oMember.get_sProp("Name1"), oMember.get_sProp("Name2"));
        if (!String.IsNullOrEmpty(sName))
        {
          oHeaderTradeDelivery.ShipToTradeParty = new TradePartyType();
          oHeaderTradeDelivery.ShipToTradeParty.Name = new TextType() { Value = sName };
          this.mSetPostalTradeAddress(oClientInfo, oHeaderTradeDelivery.ShipToTradeParty, oMember, "");
        }
      }

      // A delivery date becomes the header actual-delivery event. The DeliveryDate property reads
      // this event when no delivery note date exists.
      DateTime dtDeliveryDate = oMember.get_dtProp("DeliveryDate");
      if (dtDeliveryDate > DateTime.MinValue)
      {
        DateTimeTypeDateTimeString dt = new DateTimeTypeDateTimeString();
        dt.SetDate(dtDeliveryDate);
        DateTimeType oDateTimeType = new DateTimeType() { Item = dt };
        oHeaderTradeDelivery.ActualDeliverySupplyChainEvent = new SupplyChainEventType() { OccurrenceDateTime = oDateTimeType };
      }
    }

    /// <summary>
    /// Fills a party address from the order fields whose names start with the given prefix, such as
    /// "SA", "PA" or empty for the main address.
    /// </summary>
    private void mSetPostalTradeAddress(ClientInfo oClientInfo, TradePartyType oTradeParty, DynamicObject oMember, String sPrefix)
    {
      String sCity = oMember.get_sProp(sPrefix + "City");
      String sCountry = oMember.get_sProp(sPrefix + "Country");
      String sStreet = oMember.get_sProp(sPrefix + "Street");
      String sStreet2 = oMember.get_sProp(sPrefix + "Street2");
      String sPostalCode = oMember.get_sProp(sPrefix + "PostalCode");

      // The address object is always created, even when all fields are empty, so the party ends up
      // with an empty address rather than none.
      oTradeParty.PostalTradeAddress = new TradeAddressType();
      if (!String.IsNullOrEmpty(sCity))
      {
        oTradeParty.PostalTradeAddress.CityName = new TextType() { Value = sCity };
      }
      if (!String.IsNullOrEmpty(sCountry))
      {
        CountryIDContentType oCountryCode;
        // The country value is first tried as an enum name after upper-casing. If that fails, it
        // is treated as a tdCountries CountryID and its ISO2 code is tried. If both fail,
        // CountryID stays unset.
        if (Enum.TryParse(sCountry.ToUpper(), out oCountryCode))
        {
          oTradeParty.PostalTradeAddress.CountryID = new CountryIDType() { Value = oCountryCode };
        }
        else
        {
          String sCountryISO2 = DataMethods.gsGetDBValue(oClientInfo, "CountryISO2", "tdCountries", "CountryID=" + sCountry.gs2Sql(), "", wfEnumDataSources.wfDataSourceClient);
          if (!String.IsNullOrEmpty(sCountryISO2))
          {
            if (Enum.TryParse(sCountryISO2.ToUpper(), out oCountryCode))
            {
              oTradeParty.PostalTradeAddress.CountryID = new CountryIDType() { Value = oCountryCode };
            }
          }
        }
      }
      if (!String.IsNullOrEmpty(sStreet))
      {
        oTradeParty.PostalTradeAddress.LineOne = new TextType() { Value = sStreet };
      }
      if (!String.IsNullOrEmpty(sStreet2))
      {
        oTradeParty.PostalTradeAddress.LineTwo = new TextType() { Value = sStreet2 };
      }
      if (!string.IsNullOrEmpty(sPostalCode))
      {
        oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType() { Value = sPostalCode };
      }
    }

    /// <summary>
    /// Builds a trade contact and returns null only when all five inputs are empty.
    /// </summary>
    private TradeContactType mGetTradeContact(String sContactName, String sDepartmentName, String sEMail, String sPhoneNr, String sFaxNr)
    {
      if (!String.IsNullOrEmpty(sContactName) || !String.IsNullOrEmpty(sDepartmentName) || !String.IsNullOrEmpty(sEMail) || !String.IsNullOrEmpty(sPhoneNr) || !String.IsNullOrEmpty(sFaxNr))
      {
        TradeContactType oTradeContact = new TradeContactType();
        // A person name takes precedence over the department name; the department is written only
        // when no person name exists.
        if (String.IsNullOrEmpty(sContactName))
        {
          if (!String.IsNullOrEmpty(sDepartmentName))
          {
            oTradeContact.DepartmentName = new TextType() { Value = sDepartmentName };
          }
        }
        else
        {
          oTradeContact.PersonName = new TextType() { Value = sContactName };
        }
        if (!String.IsNullOrEmpty(sEMail))
        {
          oTradeContact.EmailURIUniversalCommunication = new UniversalCommunicationType() { URIID = new IDType() { Value = sEMail } };
        }
        if (!String.IsNullOrEmpty(sPhoneNr))
        {
          oTradeContact.TelephoneUniversalCommunication = new UniversalCommunicationType() { CompleteNumber = new TextType() { Value = sPhoneNr } };
        }
        return oTradeContact;
      }
      return null;
    }

    /// <summary>
    /// Fills the seller party from the division's general properties, falling back field by field
    /// to the main properties (division 0).
    /// </summary>
    private void mSetTradePartyFromGeneralProperties(ClientInfo oClientInfo, TradePartyType oTradeParty, int lDivisionNr)
    {
      DynamicObject oGeneralProperties = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, lDivisionNr);
      DynamicObject oMainGeneralProperties = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, 0);
      // Tax and EU VAT numbers come from the tdDivisions row first and from the main properties
      // only when that row has none.
      String sTaxNumber = DataMethods.gsGetDBValue(oClientInfo, "TaxNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", wfEnumDataSources.wfDataSourceClient);
      if (String.IsNullOrEmpty(sTaxNumber))
      {
        sTaxNumber = oMainGeneralProperties.get_sProp("TaxNumber");
      }
      String sVATNumber = DataMethods.gsGetDBValue(oClientInfo, "EUVATNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", wfEnumDataSources.wfDataSourceClient);
      if (String.IsNullOrEmpty(sVATNumber))
      {
        sVATNumber = oMainGeneralProperties.get_sProp("EUVATNumber");
      }

      String sStreet = oGeneralProperties.get_sProp("Street");
      if (String.IsNullOrEmpty(sStreet))
      {
        sStreet = oMainGeneralProperties.get_sProp("Street");
      }

      String sCity = oGeneralProperties.get_sProp("City");
      if (String.IsNullOrEmpty(sCity))
      {
        sCity = oMainGeneralProperties.get_sProp("City");
      }
      String sPostalCode = oGeneralProperties.get_sProp("PostalCode");
      if (String.IsNullOrEmpty(sPostalCode))
      {
        sPostalCode = oMainGeneralProperties.get_sProp("PostalCode");
      }
      // The DUNS number is read only from the main properties, never from the division. It is
      // written as a global ID with scheme "0060", and its presence decides whether the caller
      // adds a seller ID.
      String sDUNS = oMainGeneralProperties.get_sProp("DUNSNumber");
      if (!String.IsNullOrEmpty(sDUNS))
      {
        oTradeParty.GlobalID = new IDType[1] { new IDType() { Value=sDUNS,schemeID="0060" } };
      }
      String sDatabaseDesc = oGeneralProperties.get_sProp("DatabaseDesc");
      if (String.IsNullOrEmpty(sDatabaseDesc))
      {
        sDatabaseDesc = oMainGeneralProperties.get_sProp("DatabaseDesc");
      }
      if (!String.IsNullOrEmpty(sDatabaseDesc))
      {
        oTradeParty.Name = new TextType() { Value = sDatabaseDesc };
      }

      // Additional legal information for the seller comes from a general property and is written
      // as the party description.
      String sDescription = GeneralProperties.gsGetGeneralProperty(oClientInfo, "SellerAdditionalLegalInformation", null, 0, 0);
      if (!String.IsNullOrEmpty(sDescription))
      {
        oTradeParty.Description = new TextType() { Value = sDescription };
      }

      String sEMail = oGeneralProperties.get_sProp("EMail");
      if (String.IsNullOrEmpty(sEMail))
      {
        sEMail = oMainGeneralProperties.get_sProp("EMail");
      }

      String sPhone = oGeneralProperties.get_sProp("PhoneNr");
      if (String.IsNullOrEmpty(sPhone))
        sPhone = oMainGeneralProperties.get_sProp("PhoneNr");

      String sFaxNr = oGeneralProperties.get_sProp("FaxNr");
      if (String.IsNullOrEmpty(sFaxNr))
        sFaxNr = oMainGeneralProperties.get_sProp("FaxNr");

      String sCountry = oGeneralProperties.get_sProp("Country");
      if (String.IsNullOrEmpty(sCountry))
        sCountry = oMainGeneralProperties.get_sProp("Country");

      // The contact is built with no person name, so the company description ends up as the
      // department name.
      oTradeParty.DefinedTradeContact = mGetTradeContact(String.Empty, sDatabaseDesc, sEMail, sPhone, sFaxNr);

      // An address is written only when at least one of city, country, street or postal code
      // exists. Unlike mSetPostalTradeAddress, no empty address object is created here.
      if (sCity.bIsNotNullOrEmpty() || sCountry.bIsNotNullOrEmpty() || sStreet.bIsNotNullOrEmpty() || sPostalCode.bIsNotNullOrEmpty())
      {
        oTradeParty.PostalTradeAddress = new TradeAddressType();
        if (sCity.bIsNotNullOrEmpty())
          oTradeParty.PostalTradeAddress.CityName = new TextType() { Value = sCity };

        if (sCountry.bIsNotNullOrEmpty())
        {
          CountryIDContentType oCountryCode;
          if (Enum.TryParse(sCountry.ToUpper(), out oCountryCode))
          {
            oTradeParty.PostalTradeAddress.CountryID = new CountryIDType() { Value = oCountryCode };
          }
          else
          {
            String sCountryISO2 = DataMethods.gsGetDBValue(oClientInfo, "CountryISO2", "tdCountries", "CountryID=" + sCountry.gs2Sql(), "", wfEnumDataSources.wfDataSourceClient);
            if (!String.IsNullOrEmpty(sCountryISO2))
            {
              if (Enum.TryParse(sCountryISO2.ToUpper(), out oCountryCode))
              {
                oTradeParty.PostalTradeAddress.CountryID = new CountryIDType() { Value = oCountryCode };
              }
            }
          }
        }
        if (sStreet.bIsNotNullOrEmpty())
          oTradeParty.PostalTradeAddress.LineOne = new TextType() { Value = sStreet };
        if (sPostalCode.bIsNotNullOrEmpty())
          oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType() { Value = sPostalCode };
      }

      // The VAT registration is added before the tax-number registration, so in the resulting
      // array VA precedes FC.
      this.mAddSpecifiedTaxRegistration(oTradeParty, sVATNumber, ZUGFeRDEnums.wfTaxCodes.VA);
      this.mAddSpecifiedTaxRegistration(oTradeParty, sTaxNumber, ZUGFeRDEnums.wfTaxCodes.FC);
    }

    /// <summary>
    /// Appends a tax registration only when the number has more than two characters. VA numbers
    /// must also start with two letters: "DE123456789" passes as VA, while "123456789" passes only
    /// as FC.
    /// </summary>
    private void mAddSpecifiedTaxRegistration(TradePartyType oTradeParty, String sTaxNumber, ZUGFeRDEnums.wfTaxCodes wfTaxCode)
    {
      if (!String.IsNullOrEmpty(sTaxNumber) && sTaxNumber.Length > 2 && (wfTaxCode == ZUGFeRDEnums.wfTaxCodes.FC || (wfTaxCode == ZUGFeRDEnums.wfTaxCodes.VA && Char.IsLetter(sTaxNumber[0]) && Char.IsLetter(sTaxNumber[1]))))
      {
        TaxRegistrationType[] oSpecifiedTaxRegistrations = oTradeParty.SpecifiedTaxRegistration;
        if (oSpecifiedTaxRegistrations == null)
        {
          oSpecifiedTaxRegistrations = new TaxRegistrationType[1];
        }
        else
        {
          Array.Resize(ref oSpecifiedTaxRegistrations, oSpecifiedTaxRegistrations.Length + 1);
        }
        // The scheme ID is the enum member name, "VA" or "FC". lGetSupplierId and lCreateOrder
        // switch on exactly these strings.
        oSpecifiedTaxRegistrations[oSpecifiedTaxRegistrations.GetUpperBound(0)] = new TaxRegistrationType() { ID = new IDType() { Value = sTaxNumber, schemeID = wfTaxCode.ToString() } };
        oTradeParty.SpecifiedTaxRegistration = oSpecifiedTaxRegistrations;
      }
    }

    /// <summary>
    /// Builds the trade agreement with its seller and buyer parties. The agreement is attached to
    /// the transaction only at the end.
    /// </summary>
    private void mAddSupplyChainTradeAgreementType(ClientInfo oClientInfo, DynamicObject oMember)
    {
      HeaderTradeAgreementType oHeaderTradeAgreement = new HeaderTradeAgreementType()
      {
        SellerTradeParty = new TradePartyType(),
        BuyerTradeParty = new TradePartyType()
      };


      int lDivisionNr = oMember.get_lProp("DivisionNr");
      int lCustomerID = oMember.get_lProp("CustomerID");



      mSetTradePartyFromGeneralProperties(oClientInfo, oHeaderTradeAgreement.SellerTradeParty, lDivisionNr);
      // A seller without a DUNS global ID gets the customer's ReferenceNumber from tdCustomers as
      // a plain ID, when one exists.
      if (oHeaderTradeAgreement.SellerTradeParty.GlobalID == null)
      {
        String sReferenceNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
        if (!String.IsNullOrEmpty(sReferenceNumber))
        {
          oHeaderTradeAgreement.SellerTradeParty.ID = new IDType[1] { new IDType() { Value = sReferenceNumber } };
        }
      }

      TradePartyType oTradeParty = oHeaderTradeAgreement.BuyerTradeParty;
      // The buyer is identified by the DUNS number of the customer's address under scheme "0060".
      // If there is none, the order's customer number becomes a plain ID.
      String sDUNS = DataMethods.gsGetDBValue(oClientInfo, "a.DUNSNumber",
        "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID", "c.CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
      if (String.IsNullOrEmpty(sDUNS))
      {
        String sCustomerNumber = oMember.get_sProp("CustomerNumber");
        if (!String.IsNullOrEmpty(sCustomerNumber))
        {
          oTradeParty.ID = new IDType[1] { new IDType() { Value = sCustomerNumber } };
        }
      }
      else
      {
        oTradeParty.GlobalID = new IDType[1] {new IDType() {Value = sDUNS,schemeID="0060"}};

      }
      // Name and address are written only when the combined Name1/Name2 is non-empty; the address
      // uses the unprefixed fields.
      String sName = ZUGFeRDHelper.sGetName(oMember.get_sProp("Name1"), oMember.get_sProp("Name2"));

      if (!String.IsNullOrEmpty(sName))
      {

        oTradeParty.Name = new TextType() { Value = sName };
        this.mSetPostalTradeAddress(oClientInfo, oTradeParty, oMember, String.Empty);
      }


      // A contact is written only when the order has a contact ID and that contact resolves to a
      // non-empty name.
      int lContactID = oMember.get_lProp("ContactID");
      if (lContactID != 0)
      {
        ZUGFeRDHelper.TradeContact oTradeContact = new ZUGFeRDHelper.TradeContact(oClientInfo, lContactID);
        if (oTradeContact.ContactName.bIsNotNullOrEmpty())
        {
          oTradeParty.DefinedTradeContact = this.mGetTradeContact(oTradeContact.ContactName, oTradeContact.Department, oTradeContact.EMail, oTradeContact.PhoneNr, oTradeContact.FaxNr);
        }
      }

      // The buyer VAT number is added only if it passes the two-letter check in
      // mAddSpecifiedTaxRegistration.
      mAddSpecifiedTaxRegistration(oTradeParty, oMember.get_sProp("VATNumber"), ZUGFeRDEnums.wfTaxCodes.VA);




      // Until this assignment, ApplicableHeaderTradeAgreement on the transaction is unset, so
      // nothing before this point may rely on it.
      CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement = oHeaderTradeAgreement;
    }

    /// <summary>
    /// Adds the buyer order reference, the buyer reference and references to linked orders onto the
    /// agreement and the settlement built earlier.
    /// </summary>
    private void mAddReferencedDocuments (ClientInfo oClientInfo, DynamicObject oMember)
    {
      HeaderTradeAgreementType oHeaderTradeAgreement = CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement;


      // ReferenceOrderNumber is preferred and ReferenceText is used when it is blank. A value
      // found here blocks the order-type-2 reference below.
      String sReferenceOrderNumber = oMember.get_sProp("ReferenceOrderNumber");
      if (string.IsNullOrWhiteSpace(sReferenceOrderNumber))
      {
        sReferenceOrderNumber = oMember.get_sProp("ReferenceText");
      }

      if (!string.IsNullOrWhiteSpace(sReferenceOrderNumber))
      {
        oHeaderTradeAgreement.BuyerOrderReferencedDocument = new ReferencedDocumentType() { IssuerAssignedID = new IDType() { Value = sReferenceOrderNumber } };
      }

      // The buyer reference comes from the order, then from the invoice-recipient customer, then
      // from the order's own customer.
      String sBuyerReference = oMember.get_sProp("BuyerReference");
      if (string.IsNullOrWhiteSpace(sBuyerReference))
      {
        int lCustomerID = oMember.get_lProp("InvoiceTo");
        if (lCustomerID > 0)
        {
          sBuyerReference = DataMethods.gsGetDBValue(oClientInfo, "BuyerReference", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
        }
      }
      if (string.IsNullOrWhiteSpace(sBuyerReference))
      {
        sBuyerReference = DataMethods.gsGetDBValue(oClientInfo, "BuyerReference", "tdCustomers", "CustomerID=" + oMember.get_lProp("CustomerID").ToString(), "", wfEnumDataSources.wfDataSourceClient);
      }
      if (!string.IsNullOrWhiteSpace(sBuyerReference))
      {
        oHeaderTradeAgreement.BuyerReference = new TextType() { Value = sBuyerReference };
      }


      bool bFinancials = oMember.get_lProp("Fincancials") > 0;
      int lOrderID = oMember.get_lProp("OrderID");
      // Collects the IDs of orders referenced by any position and adds the header's
      // ReferenceOrderID. The HashSet keeps each ID once.
      HashSet<int> oReferenceOrders = new HashSet<int>();
      SalesOrderTools.GetReferenceOrdersFromAllPos(oClientInfo, lOrderID, oReferenceOrders);
      int lReferenceOrderID = oMember.get_lProp("ReferenceOrderID");
      if (lReferenceOrderID > 0 && !oReferenceOrders.Contains(lReferenceOrderID))
      {
        oReferenceOrders.Add(lReferenceOrderID);
      }
      if (oReferenceOrders.Count > 0)
      {
        // The invoice's own order is removed, so it can never reference itself.
        if (oReferenceOrders.Contains(lOrderID))
        {
          oReferenceOrders.Remove(lOrderID);
        }
        if (oReferenceOrders.Count > 0)
        {
          // With referenced orders 12 and 15 the clause becomes "OrderID IN (12,15)".
          String sWhereClause = "OrderID IN (";
          sWhereClause += String.Join(",", oReferenceOrders);
          sWhereClause += ")";
          Recordset oRS = DataMethods.grsGetDBRecordset(oClientInfo, "OrderNumber,OrderType,OrderID", "tdSalesOrders", sWhereClause, "", "", wfEnumDataSources.wfDataSourceClient);
          // Copied once before the loop and assigned inside it, so at most one invoice reference
          // is written per call.
          ReferencedDocumentType oInvoiceReferencedDocument = CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceReferencedDocument;
          while (!oRS.EOF)
          {
            String sOrderNumber = oRS.get_Item("OrderNumber").sValue;
            if (sOrderNumber.bIsNotNullOrEmpty())
            {
              int lOrderType = oRS.get_Item("OrderType").lValue;
              // Order type 2 fills the buyer order reference and type 4 fills the contract
              // reference, in each case only if it is still empty. Rows come back without a sort
              // order, so when several qualify, the first one returned wins.
              switch (lOrderType)
              {
                case 2:
                  if (oHeaderTradeAgreement.BuyerOrderReferencedDocument == null)
                  {
                    oHeaderTradeAgreement.BuyerOrderReferencedDocument = new ReferencedDocumentType() { IssuerAssignedID = new IDType() { Value = sOrderNumber } };
                  }
                  break;
                case 4: // Abrufauftrag
                  if (oHeaderTradeAgreement.ContractReferencedDocument == null)
                  {
                    oHeaderTradeAgreement.ContractReferencedDocument = new ReferencedDocumentType() { IssuerAssignedID = new IDType() { Value = sOrderNumber } };
                  }
                  break;
                default:
                  // Any other type becomes the invoice reference only when Fincancials is set, no
                  // invoice reference exists yet, and the row is the header's ReferenceOrderID.
                  if (bFinancials && oInvoiceReferencedDocument == null)
                  {
                    if (oRS.get_Item("OrderID").lValue == lReferenceOrderID)
                    {
                      oInvoiceReferencedDocument = new ReferencedDocumentType() { IssuerAssignedID = new IDType() { Value = sOrderNumber } };
                      CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceReferencedDocument = oInvoiceReferencedDocument; // stornoRechnungsnummer
                    }
                  }
                  break;
              }
            }
            oRS.MoveNext();
          }
        }
      }
    }
    #endregion //Constructors

    #region Public Methods
    /// <summary>
    /// Loads an invoice from an XML file. The reader is closed afterwards, and serializer
    /// exceptions propagate to the caller.
    /// </summary>
    public Document(String sFileName)
    {
      using (TextReader oTextReader = new StreamReader(sFileName))
      {
        this.mDocument = this.mSerializer.Deserialize(oTextReader) as CrossIndustryInvoiceType;
      }
    }

    /// <summary>
    /// Reads from the stream's current position. The stream is not disposed, so the caller keeps
    /// ownership of it.
    /// </summary>
    public Document(MemoryStream ms)
    {
      this.mDocument = this.mSerializer.Deserialize(ms) as CrossIndustryInvoiceType;
    }

    /// <summary>
    /// Encodes the string with the given encoding, or UTF-8 when none is given, and deserializes
    /// the bytes.
    /// </summary>
    public Document(String sContent, Encoding textEncoding)
    {
      if (textEncoding == null)
      {
        textEncoding = Encoding.UTF8;
      }
      using (MemoryStream oMemoryStream = new MemoryStream(textEncoding.GetBytes(sContent)))
      {
        this.mDocument = this.mSerializer.Deserialize(oMemoryStream) as CrossIndustryInvoiceType;
      }
    }

    public Document(byte[] asContent)
    {
      using (MemoryStream oMemoryStream = new MemoryStream(asContent))
      {
        this.mDocument = this.mSerializer.Deserialize(oMemoryStream) as CrossIndustryInvoiceType;
      }
    }

    /// <summary>
    /// Serializes through a StreamWriter, which overwrites an existing file. It returns true
    /// whenever no exception was thrown.
    /// </summary>
    public bool bWrite(String sFileName)
    {
      using (TextWriter oTextWriter = new StreamWriter(sFileName))
      {
        this.mSerializer.Serialize(oTextWriter, this.mDocument, this.XmlSerializerNamespaces);
      }
      return true;
    }

    /// <summary>
    /// Produces indented UTF-8 XML without a byte-order mark and decodes it back into a string with
    /// the same encoding.
    /// </summary>
    public String sGetContent()
    {
      UTF8Encoding oUTF8Encoding = new UTF8Encoding(false);
      using (MemoryStream oMemoryStream = new MemoryStream())
      {
        using (XmlTextWriter oTextWriter = new XmlTextWriter(oMemoryStream, oUTF8Encoding))
        {
          oTextWriter.Formatting = Formatting.Indented;
          this.mSerializer.Serialize(oTextWriter, this.mDocument, this.XmlSerializerNamespaces);
          return oUTF8Encoding.GetString(((MemoryStream)oTextWriter.BaseStream).ToArray());
        }
      }
    }

    /// <summary>
    /// Collects the non-empty seller party IDs. Global IDs are not included, and the list is cached
    /// after the first call.
    /// </summary>
    public List<String> GetSellerTradePartyIds()
    {
      if (this.mSupplierIds == null)
      {
        this.mSupplierIds = new List<string>();
        if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty != null &&
          this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.ID != null)
        {
          foreach (var oID in this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.ID)
          {
            if (!String.IsNullOrEmpty(oID.Value))
            {
              mSupplierIds.Add(oID.Value);
            }
          }
        }
      }
      return this.mSupplierIds;
    }

    /// <summary>
    /// Buyer-side counterpart of GetSellerTradePartyIds, used first by lGetCustomerId and also by
    /// lGetSupplierId.
    /// </summary>
    public List<String> GetBuyerTradePartyIds()
    {
      if (this.mCustomerIds == null)
      {
        this.mCustomerIds = new List<string>();
        if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty != null &&
          this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.ID != null)
        {
          foreach (var oID in this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.ID)
          {
            if (!String.IsNullOrEmpty(oID.Value))
            {
              mCustomerIds.Add(oID.Value);
            }
          }
        }
      }
      return this.mCustomerIds;
    }

    /// <summary>
    /// Returns the seller name as a one-entry list, or an empty list when the name value is empty.
    /// The result is cached.
    /// </summary>
    public List<String> GetSellerTradePartyNames()
    {
      if (this.mSupplierNames == null)
      {
        this.mSupplierNames = new List<string>();
        if (!String.IsNullOrEmpty(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.Name.Value))
        {
          mSupplierNames.Add(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.Name.Value);
        }
      }
      return this.mSupplierNames;
    }

    public List<String> GetBuyerTradePartyNames()
    {
      if (this.mCustomerNames == null)
      {
        this.mCustomerNames = new List<string>();
        if (!String.IsNullOrEmpty(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.Name.Value))
        {
          mCustomerNames.Add(this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.Name.Value);
        }
      }
      return this.mCustomerNames;
    }

    /// <summary>
    /// Direct accessors for the agreement parties. ZUGFeRDHelper receives this document in
    /// lGetTradePartyId.
    /// </summary>
    internal TradePartyType GetSellerTradeParty()
    {
      return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty;
    }

    internal TradePartyType GetBuyerTradeParty()
    {
      return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty;
    }

    /// <summary>
    /// Tries three sources in order and returns the first positive customer ID: buyer party IDs as
    /// customer numbers, debtor IBANs in tdBankData, and buyer names as address Name1.
    /// </summary>
    public Int32 lGetCustomerId(ClientInfo oClientinfo)
    {
      String sTable = "tdCustomers";
      List<String> oBuyerTradePartyIds = this.GetBuyerTradePartyIds();
      Int32 lCustomerID = 0;
      foreach (String sBuyerId in oBuyerTradePartyIds)
      {
        if (!String.IsNullOrWhiteSpace(sBuyerId))
        {
          lCustomerID = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "CustomerNumber=" + sBuyerId.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);
          if (lCustomerID > 0)
          {
            return lCustomerID;
          }
        }
      }

      // Only payment means that carry a debtor account with an IBAN are used; the helper builds
      // the bank-data condition from that IBAN.
      sTable = "tdBankData";
      TradeSettlementPaymentMeansType[] oTradeSettlementPaymentMeansTypes = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
      if (oTradeSettlementPaymentMeansTypes != null)
      {
        foreach (TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType in oTradeSettlementPaymentMeansTypes)
        {
          if (oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount == null || oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount.IBANID == null)
            continue;
          string sBankIBAN = oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount.IBANID.Value;
          lCustomerID = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, ZUGFeRDHelper.msGetScanBankDataClause(sBankIBAN), 0, wfEnumDataSources.wfDataSourceClient);
          if (lCustomerID > 0)
          {
            return lCustomerID;
          }
        }
      }

      sTable = "tdAddresses a inner join tdCustomers c on a.AddressID=c.AddressID";
      List<String> oBuyerTradePartyNames = this.GetBuyerTradePartyNames();
      foreach (String sBuyerTradePartyName in oBuyerTradePartyNames)
      {
        if (!String.IsNullOrWhiteSpace(sBuyerTradePartyName))
        {
          lCustomerID = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "Name1=" + sBuyerTradePartyName.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);
          if (lCustomerID > 0)
          {
            return lCustomerID;
          }
        }
      }


      // When nothing matched, the last lookup result is returned, which is the 0 default of
      // glGetDBValue.
      return lCustomerID;
    }

    /// <summary>
    /// Tries several sources in order and returns the first positive supplier ID. Stronger
    /// identifiers such as tax numbers and IBANs come before numbers and names, and a previous
    /// import of the same invoice number comes last.
    /// </summary>
    public int lGetSupplierId(ClientInfo oClientinfo)
    {
      int lSupplierId = 0;
      TradePartyType oSellerTradeParty = this.GetSellerTradeParty();
      TaxRegistrationType[] oSpecifiedTaxRegistrations = oSellerTradeParty.SpecifiedTaxRegistration;
      if (oSpecifiedTaxRegistrations != null)
      {
        foreach (var oTaxRegistration in oSpecifiedTaxRegistrations)
        {
          IDType oID = oTaxRegistration.ID;
          if (oID != null)
          {
            if (!string.IsNullOrEmpty(oID.schemeID) && !string.IsNullOrEmpty(oID.Value))
            {
              // Scheme "VA" is matched against EUVATNumber and "FC" against TaxNumber;
              // registrations with any other scheme are skipped.
              switch (oID.schemeID)
              {
                case "VA":
                  lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers", "EUVATNumber=" + oID.Value.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);
                  break;
                case "FC":
                  lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers", "TaxNumber=" + oID.Value.gs2Sql(), 0, wfEnumDataSources.wfDataSourceClient);
                  break;
              }
              if (lSupplierId > 0)
              {
                return lSupplierId;
              }
            }
          }
        }
      }

      TradeSettlementPaymentMeansType[] oTradeSettlementPaymentMeansTypes = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
      if (oTradeSettlementPaymentMeansTypes != null)
      {
        foreach (TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType in oTradeSettlementPaymentMeansTypes)
        {
          if (oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount != null)
          {
            string sBankIBAN = String.Empty;
            if (oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID != null)
            {
              sBankIBAN = oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID.Value;
              // Payee IBANs are matched through the supplier bank data, and only active suppliers
              // qualify.
              lSupplierId = DataMethods.glGetDBValue(oClientinfo, "s.SupplierID", "tdBankDataS INNER JOIN tdSuppliers s ON s.SupplierID=tdBankDataS.SupplierID", ZUGFeRDHelper.msGetScanBankDataClause(sBankIBAN).gsClauseAnd("s.InActive=0"), 0, wfEnumDataSources.wfDataSourceClient);
              if (lSupplierId > 0)
              {
                return lSupplierId;
              }
            }
          }
        }
      }

      // Buyer party IDs are compared with the suppliers' ReferenceNumber. A match counts only when
      // exactly one active supplier is found, so ambiguous numbers fall through to later stages.
      List<String> oBuyerTradePartyIds = this.GetBuyerTradePartyIds();
      foreach (String sBuyerId in oBuyerTradePartyIds)
      {
        if (!String.IsNullOrWhiteSpace(sBuyerId))
        {
          FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", sBuyerId.gs2Sql() + "=ReferenceNumber AND InActive=0", "", "", wfEnumDataSources.wfDataSourceClient);
          if (!oRS.EOF && oRS.RecordCount == 1)
          {
            lSupplierId = oRS[0].lValue;
            if (lSupplierId > 0)
              return lSupplierId;
          }
        }
      }

      // Seller IDs are compared with ReferenceNumber or SupplierNumber, again only on a single-row
      // result.
      List<String> oSellerTradePartyIds = this.GetSellerTradePartyIds();
      foreach (String sSellerId in oSellerTradePartyIds)
      {
        if (!String.IsNullOrWhiteSpace(sSellerId))
        {
          FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", sSellerId.gs2Sql() + " IN (ReferenceNumber,SupplierNumber) AND InActive=0", "", "", wfEnumDataSources.wfDataSourceClient);
          if (!oRS.EOF && oRS.RecordCount == 1)
          {
            lSupplierId = oRS[0].lValue;
            if (lSupplierId > 0)
            {
              return lSupplierId;
            }
          }
        }
      }

      // Names are compared with "Name1 Name2" and with Name1 alone (or Name2 when Name1 is null)
      // on active suppliers.
      String sTable = "tdAddresses a inner join tdSuppliers s on a.AddressID=s.AddressID";
      List<String> oSellerTradePartyNames = this.GetSellerTradePartyNames();
      foreach (String sSellerTradePartyName in oSellerTradePartyNames)
      {
        if (!String.IsNullOrWhiteSpace(sSellerTradePartyName))
        {
          lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, "s.InActive=0 AND (coalesce(a.Name1 + ' ' + a.Name2,a.Name1,a.Name2)=" + sSellerTradePartyName.gs2Sql()
              + " OR ISNULL(a.Name1,a.Name2)=" + sSellerTradePartyName.gs2Sql() + ")", 0, wfEnumDataSources.wfDataSourceClient);
          if (lSupplierId > 0)
          {
            return lSupplierId;
          }
        }
      }

      // This repeats the seller-ID comparison through the address join and takes the first value,
      // without the single-row condition.
      foreach (String sSellerId in oSellerTradePartyIds)
      {
        if (!String.IsNullOrWhiteSpace(sSellerId))
        {
          lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, sSellerId.gs2Sql() + " IN (ReferenceNumber,SupplierNumber)" + " AND s.InActive=0", 0, wfEnumDataSources.wfDataSourceClient);
          if (lSupplierId > 0)
          {
            return lSupplierId;
          }
        }
      }

      // The last resort is the supplier of a purchase order that an earlier import with the same
      // invoice number created.
      lSupplierId = DataMethods.glGetDBValue(oClientinfo, "p.SupplierID", "tdZUGFeRDImport i inner join tdPurchaseOrders p on p.OrderID=i.OrderID", "i.ZugferdInvoiceNumber=" + GetInvoiceNumber().gs2Sql(255), 0, wfEnumDataSources.wfDataSourceClient);

      return lSupplierId;
    }

    /// <summary>
    /// Returns the invoice number. ExchangedDocument and its ID must be present.
    /// </summary>
    public String GetInvoiceNumber()
    {
      return mDocument.ExchangedDocument.ID.Value;
    }

    /// <summary>
    /// Creates and saves a purchase order from the loaded invoice and returns the saved order ID.
    /// It reads the client values that lGetTradePartyId stored earlier.
    /// </summary>
    public Int32 lCreateOrder(ClientInfo oClientInfo, Int32 lSupplier, Int32 lOrderType)
    {
      PurchaseOrder oOrder = null;

      oOrder = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, lOrderType, "", lSupplier, false);
      // The purchase order type's Fincancials flag decides whether billed quantities are negated.
      int lFinancials = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdPurchaseOrderTypes", "OrderType=" + lOrderType.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
      bool bFincancials = lFinancials > 0;

      // lErr counts failed position creations and is stored as a client value at the end; oDefErrs
      // collects the numbers of positions whose tax did not validate.
      int lErr = 0;
      List<String> oDefErrs = new List<String>();


      if (this.mDocument.ExchangedDocument.ID != null)
      {
        oOrder.oMember.set_Prop("ReferenceOrderNumber", this.mDocument.ExchangedDocument.ID.Value);
      }
      if (this.mDocument.ExchangedDocument.LanguageID != null && this.mDocument.ExchangedDocument.LanguageID.Length > 0)
      {
        oOrder.oMember.set_Prop("Language", ZUGFeRDHelper.sConvertZUGFeRDLanguage(this.mDocument.ExchangedDocument.LanguageID[0].Value));
      }

      oOrder.oMember.set_Prop("HeaderText", this.mDocument.ExchangedDocument.sGetIncludedNote());

      if (mDocument.ExchangedDocumentContext != null)
      {
        if (mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter != null &&
          mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.ID != null)
          oOrder.oMember.set_Prop("ReferenceText", mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.ID.Value);
      }

      // Missing buyer order and due dates fall back to the invoice date. A missing delivery date
      // is written as DateTime.MinValue.
      DateTime dtInvoiceDate = this.InvoiceDate;
      DateTime dtBuyerOrderDate = this.BuyerOrderDate;
      DateTime dtDeliveryDate = this.DeliveryDate;
      DateTime dtDueDate = this.DueDate;

      if (dtBuyerOrderDate == DateTime.MinValue)
      {
        dtBuyerOrderDate = dtInvoiceDate;
      }
      if (dtDueDate == DateTime.MinValue)
      {
        dtDueDate = dtInvoiceDate;
      }

      oOrder.oMember.set_Prop("OrderDate", dtInvoiceDate);
      oOrder.oMember.set_Prop("BookingDate", dtBuyerOrderDate);
      oOrder.oMember.set_Prop("DeliveryDate", dtDeliveryDate);
      oOrder.oMember.set_Prop("ValutaDate", dtDueDate);

      // Date source 1 uses the client's booking date as the order date and keeps the invoice date
      // as SupplierDate. Source 2 uses the booking date as the order date and the invoice date as
      // the booking date. Any other value keeps the dates set above.
      int lInvoiceDateSource = GeneralProperties.glGetGeneralProperty(oClientInfo, "ZUGFeRDOrderDateSource", null, 0, 0);
      if (lInvoiceDateSource == 1)
      {
        oOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
        oOrder.oMember.set_Prop("SupplierDate", dtInvoiceDate);
      }
      else if (lInvoiceDateSource == 2)
      {
        oOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
        oOrder.oMember.set_Prop("BookingDate", dtInvoiceDate);
      }

      // Payment conditions resolved earlier by lGetTradePartyId are preferred. Without them, the
      // supplier's default condition is run through GetPaymentConditions.
      String sDefinedPaymentConditions = ClientValues.gsGetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", "");
      ZUGFeRDHelper.PaymentConditions oDefinedPaymentConditions = null;
      if (sDefinedPaymentConditions.bIsNotNullOrEmpty())
      {
        oDefinedPaymentConditions = ZUGFeRDHelper.PaymentConditions.GetInstance(oClientInfo, sDefinedPaymentConditions);
      }
      if (oDefinedPaymentConditions == null)
      {
        int lPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplier.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
        oDefinedPaymentConditions = GetPaymentConditions(oClientInfo, lPaymentCondition);
      }
      // Each distinct non-zero condition ID that the payment object accepts becomes one payment.
      if (oDefinedPaymentConditions != null && oDefinedPaymentConditions.Conditions.Count > 0)
      {
        bool bFirst = true;
        HashSet<int> olConditionIDs = new HashSet<int>();
        foreach (ZUGFeRDHelper.PaymentCondition oPaymentCondition in oDefinedPaymentConditions.Conditions)
        {
          if (oPaymentCondition.lConditionID != 0 && !olConditionIDs.Contains(oPaymentCondition.lConditionID))
          {
            olConditionIDs.Add(oPaymentCondition.lConditionID);
            PurchaseOrderPayment oPayment = new PurchaseOrderPayment();
            if (oPayment.gbSetPaymentCondition(oClientInfo, oPaymentCondition.lConditionID))
            {
              // The first accepted condition clears the default payments of the new order and
              // becomes the default, so the order ends up with only imported payments.
              if (bFirst)
              {
                oOrder.Payments.bClear();
                oPayment.oMember.set_Prop("IsDefault", (int)wfEnumTrueFalseValue.True);
                bFirst = false;
              }

              // A valuta date that differs from the invoice date is marked as fixed.
              if (oPaymentCondition.dtValutaDate > DateTime.MinValue)
              {
                if (oPaymentCondition.dtValutaDate != dtInvoiceDate)
                {
                  oPayment.oMember.set_Prop("IsFixedDate", (int)wfEnumTrueFalseValue.True);
                }
                oPayment.oMember.set_Prop("ValutaDate", oPaymentCondition.dtValutaDate);
              }
              if (oPaymentCondition.cPaymentSum > 0)
              {
                oPayment.oMember.set_Prop("PaymentSum", oPaymentCondition.cPaymentSum);
              }
              // The condition text is copied onto the payment unless lAssigned is 1.
              if (oPaymentCondition.lAssigned != 1)
              {
                oPayment.oMember.set_Prop("ConditionDesc", oPaymentCondition.sConditionDesc);
              }

              oOrder.Payments.bAdd(oPayment);

            }
          }
        }
      }
      // The currency is taken over only when it exists in tdCurrencies; otherwise the new order
      // keeps its default.
      string sCurrUnit = CurrUnit;
      SupplyChainTradeTransactionType oSupplyChainTradeTransaction = this.mDocument.SupplyChainTradeTransaction;
      if (!string.IsNullOrEmpty(sCurrUnit) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
      {
        oOrder.oMember.set_Prop("CurrUnit", sCurrUnit);
      }

      HeaderTradeAgreementType oHeaderTradeAgreement = oSupplyChainTradeTransaction.ApplicableHeaderTradeAgreement;

      TradePartyType oSellerTradeParty = oHeaderTradeAgreement.SellerTradeParty;
      if (oSellerTradeParty != null)
      {

        ZUGFeRDImport.mSetTradeParty(oOrder.oMember, oSellerTradeParty, String.Empty);
        if (oSellerTradeParty.SpecifiedTaxRegistration != null)
        {
          foreach (TaxRegistrationType oTaxRegistration in oSellerTradeParty.SpecifiedTaxRegistration)
          {
            switch (oTaxRegistration.ID.schemeID)
            {
              case "VA":
                string sTaxID = oTaxRegistration.ID.Value;
                // Only VAT IDs shorter than 16 characters are copied; tax numbers under "FC" are
                // read but not stored.
                if (!string.IsNullOrEmpty(sTaxID) && sTaxID.Length < 16)
                {
                  oOrder.oMember.set_Prop("VATNumber", sTaxID);
                }
                break;
              case "FC":
                break;
            }
          }
        }
      }

      // The ship-to party fills the "SA" fields and the ultimate ship-to party fills the "PA"
      // fields.
      TradePartyType oShipToTradeParty = oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ShipToTradeParty;
      if (oShipToTradeParty != null)
      {
        ZUGFeRDImport.mSetTradeParty(oOrder.oMember, oShipToTradeParty, "SA");
      }
      TradePartyType oUltimateShipToTradeParty = oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.UltimateShipToTradeParty;
      if (oUltimateShipToTradeParty != null)
      {
        ZUGFeRDImport.mSetTradeParty(oOrder.oMember, oUltimateShipToTradeParty, "PA");
      }


      // The reference order stored by lGetTradePartyId wins; if it is 0, the helper searches for
      // one by order type and supplier.
      int lReferenceOrderID = ClientValues.glGetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID");
      if (lReferenceOrderID == 0)
      {
        lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, oOrder.oMember.get_lProp("OrderType"), mDocument.SupplyChainTradeTransaction, lSupplier);
      }

      if (lReferenceOrderID > 0)
      {
        oOrder.oMember.set_Prop("ReferenceOrderID", lReferenceOrderID);
        // The project of the reference purchase order is copied, and project attributes are
        // applied only when the general property asks for it.
        int lProjectID = DataMethods.glGetDBValue(oClientInfo, "ProjectID", "tdPurchaseOrders", "OrderID=" + lReferenceOrderID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
        if (lProjectID > 0)
        {
          oOrder.oMember.set_Prop("ProjectID", lProjectID);
          if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes", false))
          {
            PurchaseOrderMethods.gbSetProjectAttributes(oClientInfo, oOrder);
          }
        }
      }



      // lPosIndex is the index of the next position to create and advances only on successful
      // creation. cPriceSum accumulates the line totals of price-source positions and of matched
      // allowances.
      int lPosIndex = 0;
      List<TradeAllowanceChargeType> oTradeAllowanceCharges = new List<TradeAllowanceChargeType>();
      decimal cPriceSum = 0;
      if (oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null)
      {
        // The header allowances are copied into a list so that matched entries can be removed
        // while the lines are processed.
        if (oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge != null)
        {
          oTradeAllowanceCharges = new List<TradeAllowanceChargeType>(oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge);
        }

        foreach (SupplyChainTradeLineItemType oLineItem in oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
        {
          TradeProductType oTradeProduct = oLineItem.SpecifiedTradeProduct;

          int lVariantID = 0;
          int lKindOfProduct = 0;
          // Resolves the product and fills in its kind and variant ID through ref parameters.
          int lProductID = ZUGFeRDHelper.lGetProductId(oClientInfo, oTradeProduct, ZUGFeRDEnums.wfOrderType.Purchase, lSupplier, ref lKindOfProduct, ref lVariantID);

          // A line whose position cannot be created is skipped; the error count is kept in lErr.
          if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, lProductID, lKindOfProduct, ref lErr))
          {
            continue;
          }

          PurchaseOrderPos oOrderPos = oOrder.Positions[lPosIndex];
          lPosIndex++;
          ZUGFeRDImport.mSetMainPosProperty(oClientInfo, ZUGFeRDEnums.wfOrderType.Purchase, oOrderPos.oMember, lReferenceOrderID, lProductID);

          // The line note text becomes the position text unless it already equals Name1 or Name2
          // of the new position.
          String sPosText = oLineItem.AssociatedDocumentLineDocument.sGetTotalContent();
          if (sPosText.bIsNotNullOrEmpty())
          {
            if (oOrderPos.oMember.get_sProp("Name2") != sPosText && oOrderPos.oMember.get_sProp("Name1") != sPosText)
            {
              oOrderPos.oMember.set_Prop("PosText", sPosText);
            }
          }
          // Kind 4 clears the position number. A short text (up to 50 characters, without '<')
          // moves into Name1 and the position text is cleared.
          if (lKindOfProduct == 4)
          {
            oOrderPos.oMember.set_Prop("PosNumber", string.Empty);
            if (sPosText.Length <= 50 && !sPosText.Contains("<"))
            {
              oOrderPos.oMember.set_Prop("Name1", sPosText);
              oOrderPos.oMember.set_Prop("PosText", String.Empty);
            }
          }
          else
          {
            // The discount is reset to 0 before the price is set, so only a discount derived from
            // the gross and net price is applied.
            oOrderPos.oMember.set_Prop("Discount", 0);
            oOrderPos.oMember.set_Prop("Name1", oTradeProduct.Name.Value);

            if (oLineItem.SpecifiedLineTradeDelivery.BilledQuantity != null)
            {
              String sQuantityUnitCode = oLineItem.SpecifiedLineTradeDelivery.BilledQuantity.unitCode;
              sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetUnitFromQuantityUnitCode(sQuantityUnitCode); 
              if (!String.IsNullOrEmpty(sQuantityUnitCode))
              {
                // The unit from the billed quantity code is used only when the product did not
                // already give the position a unit.
                if (String.IsNullOrEmpty(oOrderPos.oMember.get_sProp("Unit")))
                {
                  oOrderPos.oMember.set_Prop("Unit", sQuantityUnitCode);
                }
              }
            }

            decimal cQuantity = 0;
            if (oLineItem.SpecifiedLineTradeDelivery.BilledQuantity != null)
            {
              cQuantity = oLineItem.SpecifiedLineTradeDelivery.BilledQuantity.Value;
              if (bFincancials)
                cQuantity = -cQuantity;
            }

            decimal cPriceG = 0;
            if (oLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice != null &&
              oLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice.ChargeAmount != null)
            {
              cPriceG = oLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice.ChargeAmount.Value;
            }

            decimal cPriceN = 0;
            if (oLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice != null
              && oLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice.ChargeAmount != null)
            {
              cPriceN = oLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice.ChargeAmount.Value;
            }

            decimal cPriceS = 0;
            if (oLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null
              && oLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount != null)
            {
              cPriceS = oLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
            }

            // Sets the position price from the gross price and quantity.
            ZUGFeRDImport.mSetPosPrice(oClientInfo, oOrderPos.oMember, cPriceG, cQuantity);
            if (oLineItem.SpecifiedTradeProduct.IncludedReferencedProduct != null)
            {
              ZUGFeRDImport.mCreateVariants(oClientInfo, oOrderPos,
                oLineItem.SpecifiedTradeProduct.IncludedReferencedProduct, lProductID, lSupplier, lVariantID);
            }
            if (oLineItem.SpecifiedLineTradeSettlement.ApplicableTradeTax != null)
            {
              // A tax mismatch does not stop the import; the position number is collected for the
              // memo text.
              if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oLineItem.SpecifiedLineTradeSettlement.ApplicableTradeTax, oOrderPos.oMember.get_lProp("TaxKey")))
              {
                oDefErrs.Add(oOrderPos.oMember.get_sProp("PosNumber"));
              }
            }


            // Only kinds 1 and 2 take a delivery date and add their line total to cPriceSum.
            bool bIsPriceSource = false;
            if (lKindOfProduct == 2 || lKindOfProduct == 1)
            {
              bIsPriceSource = true;

              DateTime dtPosDeliveryDate = DateTime.MinValue;
              // The line delivery-note date is preferred, then the actual delivery event; with
              // neither, the position keeps its date.
              if (oLineItem.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument != null && oLineItem.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime != null)
              {
                dtPosDeliveryDate = oLineItem.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
              }
              if (dtPosDeliveryDate == DateTime.MinValue)
              {
                if (oLineItem.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent != null &&
                  oLineItem.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
                {
                  dtPosDeliveryDate = oLineItem.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.dtGetDate();
                }
              }

              if (dtPosDeliveryDate > DateTime.MinValue)
              {
                oOrderPos.oMember.set_Prop("DeliveryDate", dtPosDeliveryDate);
              }

              cPriceSum += cPriceS;
            }

            decimal cPriceUnit = 0;
            var oPriceG = oLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice;
            if (oPriceG != null)
            {
              if (oPriceG.BasisQuantity != null)
              {
                cPriceUnit = oPriceG.BasisQuantity.Value;
              }
              // A missing or zero basis quantity is stored as a PriceUnit of 1.
              if (cPriceUnit == 0)
              {
                cPriceUnit = 1;
              }
              oOrderPos.oMember.set_Prop("PriceUnit", cPriceUnit);
              if (bIsPriceSource)
              {
                // The discount is derived from the two prices and rounded to one decimal: gross 50
                // and net 45 give 10.0. It is skipped when both prices are equal or the gross
                // price is 0.
                if (cPriceG != cPriceN && cPriceG != 0)
                {
                  decimal cDiscount = Math.Round(DataTypeFunctions.gcCCur(new decimal(100) * (1 - (cPriceN / cPriceG))), 1);
                  if (cDiscount != 0)
                  {
                    oOrderPos.oMember.set_Prop("Discount", cDiscount);
                  }
                }
              }
            }
            // After each line, the first remaining header allowance whose basis equals either the
            // running price sum or this line's total becomes a discount position directly after
            // the line.
            for (int i = 0; i < oTradeAllowanceCharges.Count; i++)
            {
              TradeAllowanceChargeType oTradeAllowanceCharge = oTradeAllowanceCharges[i];
              decimal cBasisAmount = 0;
              if (oTradeAllowanceCharge.BasisAmount != null)
              {
                cBasisAmount = oTradeAllowanceCharge.BasisAmount.Value;
              }
              // Example: with line totals 100 and 50, an allowance with basis 150 does not match
              // after the first line (sum 100) but matches after the second (sum 150).
              if ((cBasisAmount == cPriceSum) || (cBasisAmount == cPriceS))
              {
                if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, (int)ZUGFeRDEnums.wfSpecialkindProduct.Discount, ref lErr))
                {
                  // If the position cannot be created, the loop moves on to the next allowance for
                  // this line.
                  continue;
                }
                oOrderPos = oOrder.Positions[lPosIndex];
                lPosIndex++;
                decimal cShippingAmount = 0;
                if (oTradeAllowanceCharge.ActualAmount != null)
                  cShippingAmount = oTradeAllowanceCharge.ActualAmount.Value;

                bool bIsCharge = false;
                if (oTradeAllowanceCharge.ChargeIndicator != null)
                {
                  bIsCharge = oTradeAllowanceCharge.ChargeIndicator.Item;
                }
                if (bIsCharge)
                {
                  oOrderPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
                }
                else
                {
                  // Allowances are negated and charges keep their sign; the amount is then added
                  // to the running sum, so an allowance of 15 on a sum of 150 leaves 135.
                  cShippingAmount = cShippingAmount * (-1);
                }
                cPriceSum += cShippingAmount;
                oOrderPos.oMember.set_Prop("name1", oTradeAllowanceCharge.Reason.Value);

                ZUGFeRDImport.mSetPosPrice(oClientInfo, oOrderPos.oMember, cShippingAmount, 1);

                decimal cDiscount = oTradeAllowanceCharge.CalculationPercent.Value;
                oOrderPos.oMember.set_Prop("Discount", cDiscount);
                // A basis equal to the line total makes the discount apply to the position;
                // otherwise it applies to all positions. The position check wins when both
                // comparisons hold.
                if (cBasisAmount == cPriceS)
                {
                  oOrderPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.Pos);
                }
                else
                {
                  oOrderPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.All);
                }
                // The matched allowance is removed and the loop ends, so each line takes at most
                // one allowance and each allowance is used only once.
                oTradeAllowanceCharges.RemoveAt(i);
                break;
              }
            }
          }
        }
      }

      // Marks that one remaining allowance has already been booked as a discount on the total.
      bool bTotalSumCharge = false;

      // Entries not matched to a line become separate positions; entries with a zero amount are
      // dropped.
      foreach (TradeAllowanceChargeType oTradeAllowanceCharge in oTradeAllowanceCharges)
      {
        decimal cShippingAmount = 0;
        if (oTradeAllowanceCharge.ActualAmount != null)
        {
          cShippingAmount = oTradeAllowanceCharge.ActualAmount.Value;
        }
        if (cShippingAmount == 0)
          continue;
        bool bIsCharge = false;
        if (oTradeAllowanceCharge.ChargeIndicator != null)
        {
          bIsCharge = oTradeAllowanceCharge.ChargeIndicator.Item;
        }
        if (!bIsCharge)
        {
          cShippingAmount = cShippingAmount * (-1);
        }

        int lSpecialKindProduct;
        decimal cBasisAmount = 0;
        if (oTradeAllowanceCharge.BasisAmount != null)
        {
          cBasisAmount = oTradeAllowanceCharge.BasisAmount.Value;
        }
        // The first entry whose basis equals the final price sum becomes a total discount; the
        // others become freight positions.
        if (cBasisAmount == cPriceSum && !bTotalSumCharge)
        {
          lSpecialKindProduct = (int)ZUGFeRDEnums.wfSpecialkindProduct.Discount;
          bTotalSumCharge = true;
        }
        else
        {
          lSpecialKindProduct = (int)ZUGFeRDEnums.wfSpecialkindProduct.Freightage;
        }

        if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, lSpecialKindProduct, ref lErr))
        {
          continue;
        }
        PurchaseOrderPos oOrderPos = oOrder.Positions[lPosIndex];
        lPosIndex++;
        if (oTradeAllowanceCharge.Reason != null)
          oOrderPos.oMember.set_Prop("name1", oTradeAllowanceCharge.Reason.Value);

        ZUGFeRDImport.mSetPosPrice(oClientInfo, oOrderPos.oMember, cShippingAmount, 1);

        // The total-sum branch stores the charge type, the "All" calculation type and the
        // percentage; the other branch validates the entry's category tax against the position's
        // tax key.
        if (bTotalSumCharge)
        {
          if (bIsCharge)
          {
            oOrderPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
          }
          oOrderPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.All);
          decimal cDiscount = 0;
          if (oTradeAllowanceCharge.CalculationPercent != null)
            cDiscount = oTradeAllowanceCharge.CalculationPercent.Value;
          oOrderPos.oMember.set_Prop("Discount", cDiscount);
        }
        else
        {
          if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oTradeAllowanceCharge.CategoryTradeTax, oOrderPos.oMember.get_lProp("TaxKey")))
          {
            oDefErrs.Add(oOrderPos.oMember.get_sProp("PosNumber"));
          }
        }
      }

      // Each logistics service charge becomes a freight position priced at its applied amount, and
      // its tax is checked in the same way as for lines.
      if (oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedLogisticsServiceCharge != null)
      {
        foreach (LogisticsServiceChargeType oLogisticsServiceCharge in oSupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedLogisticsServiceCharge)
        {
          if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, (int)ZUGFeRDEnums.wfSpecialkindProduct.Freightage, ref lErr))
          {
            continue;
          }
          PurchaseOrderPos oOrderPos = oOrder.Positions[lPosIndex];
          lPosIndex++;
          if (oLogisticsServiceCharge.Description != null)
            oOrderPos.oMember.set_Prop("name1", oLogisticsServiceCharge.Description.Value);
          decimal cAmount = 0;
          if (oLogisticsServiceCharge.AppliedAmount != null)
            cAmount = oLogisticsServiceCharge.AppliedAmount.Value;
          ZUGFeRDImport.mSetPosPrice(oClientInfo, oOrderPos.oMember, cAmount, 1);
          if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oLogisticsServiceCharge.AppliedTradeTax, oOrderPos.oMember.get_lProp("TaxKey")))
          {
            oDefErrs.Add(oOrderPos.oMember.get_sProp("PosNumber"));
          }
        }
      }

      // The memo holds a translated prompt (singular or plural) followed by the comma-separated
      // numbers of the positions whose tax did not validate.
      if (oDefErrs.Count > 0)
      {
        string sErrText = Dictionary.gsTranslate(oClientInfo, "Die Daten wurden importiert") + ". " + StringFunctions.vbCr();
        if (oDefErrs.Count == 1)
        {
          sErrText = Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Position");
        }
        else
        {
          sErrText = Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Positionen");
        }
        sErrText = sErrText + ": " + String.Join(",", oDefErrs);            
        oOrder.oMember.set_Prop("MemoText", sErrText);
      }

      // The warning and error counts are stored as client values, where the calling code can read
      // them after the import.
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsWarnings", oDefErrs.Count);

      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", lErr);




      // Handlers of the "Zugferd"/"SaveOrder" event receive the order member, the order type and
      // the invoice tree before the order is saved.
      DynamicObject oDynamicObject = new DynamicObject();
      oDynamicObject.set_Prop("Order", oOrder.oMember);
      oDynamicObject.set_Prop("OrderType", ZUGFeRDEnums.wfOrderType.Purchase);
      oDynamicObject.set_Prop("ZugferdDocument", this.mDocument);
      SysEvents.gbRaiseAfterEventObject(oClientInfo, "Zugferd", "SaveOrder", string.Empty, oDynamicObject);
      // If the first save returns no positive ID, it is retried once with the extra argument set
      // to false, and that result is returned as it is.
      int lOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder);
      if (lOrderID <= 0)
      {
        lOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, false);
      }
      return lOrderID;
    }

    /// <summary>
    /// Returns "name: number" when the document has a name and otherwise just the invoice number.
    /// </summary>
    public String GetDocumentName()
    {
      if (this.mDocument.ExchangedDocument.Name != null && !string.IsNullOrEmpty(this.mDocument.ExchangedDocument.Name.Value))
      {
        return this.mDocument.ExchangedDocument.Name.Value + ": " + this.GetInvoiceNumber();
      }
      else
      {
        return this.GetInvoiceNumber();
      }
    }

    /// <summary>
    /// Finds the supplier and stores the reference order, the seller party, the payment conditions,
    /// the document name and a zeroed error count as client values for the later lCreateOrder call.
    /// It returns the supplier ID, which may be 0.
    /// </summary>
    public Int32 lGetTradePartyId(ClientInfo oClientInfo, ZUGFeRDEnums.wfOrderType lOrderType)
    {
      int lReferenceOrderID = 0;

      int lSupplierId = ZUGFeRDHelper.lGetSupplierId(oClientInfo, this);

      int lPaymentCondition = 0;
      if (lSupplierId != 0)
      {
        // The reference order and the supplier's payment condition are looked up only for a known
        // supplier. The search passes 5 as its order type argument.
        lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, 5, this.mDocument.SupplyChainTradeTransaction, lSupplierId);
        lPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierId.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
      }

      // Payment conditions are still derived when the supplier is unknown, with 0 as the default
      // condition.
      ZUGFeRDHelper.PaymentConditions oPaymentConditions = this.GetPaymentConditions(oClientInfo, lPaymentCondition);
      ZUGFeRDHelper.TradePartyType oTradeParty = new ZUGFeRDHelper.TradePartyType(this.GetSellerTradeParty());

      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID", lReferenceOrderID);
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_SellerTradePartyNames", oTradeParty.ToXmlString());
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", oPaymentConditions.ToXmlString());
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_HeaderExchangedDocument", GetDocumentName());
      ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", 0);

      return lSupplierId;
    }

    /// <summary>
    /// Writes one temporary accounting header and its positions for the invoice, replacing earlier
    /// temporary rows of the same user or mail, and returns the new header ID.
    /// </summary>
    public Int32 lProcessZUGFeRDAccountingImport(ClientInfo oClientInfo, String sUser, Int32 lSupplierID, Int32 lDocumentID, Int32 lMailID)
    {
      String sInvoiceNumber = String.Empty;
      try
      {
        sInvoiceNumber = this.GetInvoiceNumber();
        // Asterisks are removed from the invoice number before it is used in the file name, the
        // booking text and OrigOrderNumber.
        sInvoiceNumber = sInvoiceNumber.Replace("*", "");

        // The XML is logged only for imports without a mail ID and only when LogZUGFeRDImport is
        // set. Any failure here is logged and does not stop the import.
        if (lMailID == 0 && GeneralProperties.gbGetGeneralProperty(oClientInfo, "LogZUGFeRDImport", false))
        {
          string p_sDocPath = oClientInfo.sDocPath;
          string sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
          // The log folder is the document path, then the encrypted database name, then
          // "ZUGFeRDImport".
          string sPath = Path.Combine(p_sDocPath, StringFunctions.gsEncryptString(sDatabase), "ZUGFeRDImport");
          string sFileInvoiceNumber = sInvoiceNumber;
          // Characters invalid in file names are replaced, so invoice number "A/1" is written as
          // "A_1".
          foreach (char cInvalid in Path.GetInvalidFileNameChars())
          {
            sFileInvoiceNumber = sFileInvoiceNumber.Replace(cInvalid, '_');
          }
          // The tick count makes each log file name unique even for repeated imports of the same
          // invoice.
          string sLocalPathToCreate = Path.Combine(sPath, "ZUGfERD_" + sFileInvoiceNumber + "_" + DateTime.Now.Ticks.ToString() + ".xml");
          if (!dorrador.Sys.FileObjects.FileSystem.FolderExists(sPath))
          {
            dorrador.Sys.FileObjects.FileSystem.CreateFolder(sPath);
          }
          if (dorrador.Sys.FileObjects.FileSystem.FolderExists(sPath))
          {
            if (dorrador.Sys.FileObjects.FileSystem.FileExists(sLocalPathToCreate))
            {
              dorrador.Sys.FileObjects.FileSystem.DeleteFile(sLocalPathToCreate, false);
            }
            this.bWrite(sLocalPathToCreate);
          }
        }
      }
      catch (Exception ex)
      {
        oClientInfo.LogSysEvent(ex.ToString());
      }


      // Same date fallbacks as lCreateOrder: a missing buyer order date and a missing due date
      // both become the invoice date.
      DateTime dtInvoiceDate = this.InvoiceDate;
      DateTime dtBuyerOrderDate = this.BuyerOrderDate;
      DateTime dtDeliveryDate = this.DeliveryDate;
      DateTime dtDueDate = this.DueDate;

      if (dtBuyerOrderDate == DateTime.MinValue)
      {
        dtBuyerOrderDate = dtInvoiceDate;
      }
      if (dtDueDate == DateTime.MinValue)
      {
        dtDueDate = dtInvoiceDate;
      }

      DynamicObject oTempAccountingImport = new DynamicObject();
      oTempAccountingImport.set_Prop("DocumentID", lDocumentID);
      oTempAccountingImport.set_Prop("SupplierID", lSupplierID);
      oTempAccountingImport.set_Prop("DocumentDate", dtInvoiceDate);
      oTempAccountingImport.set_Prop("BookingDate", dtBuyerOrderDate);
      oTempAccountingImport.set_Prop("OrigOrderNumber", sInvoiceNumber);
      oTempAccountingImport.set_Prop("BookingText", "ZUGFeRD EK-Beleg " + sInvoiceNumber);

      // TotalAmount starts at 0 and stays 0 when the invoice has no grand total.
      oTempAccountingImport.set_Prop("TotalAmount", 0);

      if (lMailID > 0)
      {
        oTempAccountingImport.set_Prop("MailID", lMailID);
      }

      int lPaymentCondition = 0;
      // A known supplier provides the default impersonal account and the payment condition. Later
      // matching compares against that condition.
      if (lSupplierID > 0)
      {
        oTempAccountingImport.set_Prop("ImpersonalAccountID", DataMethods.glGetDBValue(oClientInfo, "DefaultImpersonalAccountID", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, wfEnumDataSources.wfDataSourceClient));
        lPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, wfEnumDataSources.wfDataSourceClient);
        oTempAccountingImport.set_Prop("PaymentConditionID", lPaymentCondition);
      }

      string sCurrUnit = CurrUnit;
      SupplyChainTradeTransactionType oSupplyChainTradeTransaction = this.mDocument.SupplyChainTradeTransaction;
      if (!string.IsNullOrEmpty(sCurrUnit) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql(), wfEnumDataSources.wfDataSourceClient))
      {
        oTempAccountingImport.set_Prop("CurrUnit", sCurrUnit);
      }
      if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement != null)
      {
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.PaymentReference != null)
        {
          oTempAccountingImport.set_Prop("idcDtaRefNr", mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.PaymentReference.Value);
        }
        String sPaymentMeansCode = null;
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null)
        {
          if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Length > 0)
          {
            PaymentMeansCodeType oPaymentMeansCode = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
            if (oPaymentMeansCode != null)
            {
              sPaymentMeansCode = oPaymentMeansCode.Value.ToString();
            }
          }
        }

        // The first derived condition whose ID differs from the supplier's default replaces
        // PaymentConditionID. If all of them match the default, it is left unchanged.
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms != null)
        {
          ZUGFeRDHelper.PaymentConditions oPaymentConditions = new ZUGFeRDHelper.PaymentConditions(oClientInfo, dtBuyerOrderDate,
            mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms, lPaymentCondition, sPaymentMeansCode);
          if (oPaymentConditions.Conditions.Count > 0)
          {
            foreach (ZUGFeRDHelper.PaymentCondition oPaymentCondition in oPaymentConditions.Conditions)
            {
              if (oPaymentCondition.lConditionID != lPaymentCondition)
              {
                oTempAccountingImport.set_Prop("PaymentConditionID", oPaymentCondition.lConditionID);
                break;
              }
            }
          }
        }

        // Party data comes from the ultimate ship-to party when there is one, otherwise from the
        // seller.
        TradePartyType oUltimateShipToTradeParty = null; // hier sind die Bezugsinformationen hinterlegt
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery != null)
          oUltimateShipToTradeParty = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.UltimateShipToTradeParty;
        if (oUltimateShipToTradeParty != null)
        {
          ZUGFeRDImport.mSetTradeParty(oTempAccountingImport, oUltimateShipToTradeParty, string.Empty);
        }
        else if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement != null)
        {
          ZUGFeRDImport.mSetTradeParty(oTempAccountingImport, mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty, string.Empty);
        }

        // Same currency rule as the GrandTotalAmount property: amounts with no currency or the
        // invoice currency are added together.
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation != null &&
          mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount != null)
        {
          decimal cTotalAmount = 0;
          foreach (AmountType oAmount in mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount)
          {
            if (oAmount.currencyID == null || oAmount.currencyID == sCurrUnit)
            {
              cTotalAmount += oAmount.Value;
            }
          }
          oTempAccountingImport.set_Prop("TotalAmount", cTotalAmount);
        }
      }
      // Without a mail ID, rows are replaced per user for rows that have no mail. With a mail ID
      // they are replaced per mail and document.
      string sUserCondition;
      if (lMailID == 0)
      {
        sUserCondition = "(MailID IS NULL OR MailID=0) AND UserInitials=" + sUser.gs2Sql();
      }
      else
      {
        sUserCondition = "MailID=" + lMailID.ToString() + " AND DocumentID=" + lDocumentID.ToString();
      }

      // Alte Accountingdaten löschen
      DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID IN (SELECT TempAccountingImportID FROM tdZUGFeRDTempAccountingImport WHERE " + sUserCondition + ")");
      // Position rows are deleted first because they are found through the header IDs selected by
      // the same condition.
      DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImport", sUserCondition);


      // A new record ID is drawn for the header and the insert statement is built from the dynamic
      // object's properties.
      Int32 lTempAccountingImportID = RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImport");
      oTempAccountingImport.set_Prop("TempAccountingImportID", lTempAccountingImportID);
      oTempAccountingImport.set_Prop("UserInitials", sUser);

      String sInsertExpression = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oTempAccountingImport, "tdZUGFeRDTempAccountingImport");
      DataMethods2.glDBExecute(oClientInfo, sInsertExpression);

      if (CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null)
      {
        foreach (SupplyChainTradeLineItemType product in CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
        {
          try
          {
            DynamicObject oProduct = new DynamicObject();
            if (product.SpecifiedTradeProduct != null && product.SpecifiedTradeProduct.Name != null)
            {
              oProduct.set_Prop("PosName", product.SpecifiedTradeProduct.Name.Value);
              // Position names longer than 100 characters are cut to 100.
              if (oProduct.get_sProp("PosName").Length > 100)
              {
                oProduct.set_Prop("PosName", oProduct.get_sProp("PosName").gsLeft(100));
              }
            }
            if (product.SpecifiedLineTradeSettlement != null)
            {
              if (product.SpecifiedLineTradeSettlement.ApplicableTradeTax != null)
              {
                // The tax percent comes from the line tax and the tax key is derived from that
                // percent.
                oProduct.set_Prop("TaxPercent", ZUGFeRDImport.cGetTaxRate(oClientInfo, product.SpecifiedLineTradeSettlement.ApplicableTradeTax));
                oProduct.set_Prop("TaxKey", DataTypeFunctions.glCInt(ZUGFeRDMethods.gsGetTaxKey(oClientInfo, oProduct.get_cProp("TaxPercent"))));
              }
              if (product.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null)
              {
                decimal cSum = 0;
                if (product.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount != null)
                  cSum = product.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
                oProduct.set_Prop("Amount", cSum);
              }
            }
            // Lines with a zero amount, including lines without a monetary summation, are not
            // stored. A line that throws is logged and skipped, and the rest continue.
            if (oProduct.get_cProp("Amount") != 0)
            {
              oProduct.set_Prop("TempAccountingImportPosID", RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImportPos"));
              oProduct.set_Prop("TempAccountingImportID", lTempAccountingImportID);

              sInsertExpression = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oProduct, "tdZUGFeRDTempAccountingImportPos");
              DataMethods2.glDBExecute(oClientInfo, sInsertExpression);
            }
          }
          catch (Exception ex)
          {
            oClientInfo.LogSysEvent("ProcessZUGFeRDAccountingImport: " + ex.ToString());
          }
        }
      }

      // Groups the stored positions by tax percent and takes the most frequent percent. On a tie,
      // the database decides which one comes first.
      Recordset oVatRS = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 TaxPercent",
        "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID=" + lTempAccountingImportID.ToString(), "TaxPercent", "Count(*) DESC", wfEnumDataSources.wfDataSourceClient);
      if (oVatRS.RecordCount > 0)
      {
        string sTaxKey = ZUGFeRDMethods.gsGetTaxKey(oClientInfo, oVatRS.get_Item("TaxPercent").cValue);
        if (sTaxKey.Length > 0)
        {
          // The header takes that tax key, and positions carrying the same key are reset to NULL,
          // so only positions with a differing key keep one.
          DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImport", "TaxKey=" + sTaxKey.gs2Sql(), "TempAccountingImportID=" + lTempAccountingImportID.ToString());
          // Sonderpositionen nicht in Steuersatzbestimmung berücksichtigen
          DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TaxKey=NULL", "TempAccountingImportID=" + lTempAccountingImportID.ToString() + " AND TaxKey=" + sTaxKey.gs2Sql());
        }
      }

      return lTempAccountingImportID;
    }

    /// <summary>
    /// Builds payment conditions from the invoice date, the payment terms and the code of the first
    /// payment means. lDefaultPaymentCondition is passed through for the helper to use.
    /// </summary>
    public ZUGFeRDHelper.PaymentConditions GetPaymentConditions(ClientInfo oClientInfo, Int32 lDefaultPaymentCondition)
    {
      String sPaymentMeansCode = null;
      if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null)
      {
        if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Length > 0)
        {
          PaymentMeansCodeType oPaymentMeansCode = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
          if (oPaymentMeansCode != null)
          {
            sPaymentMeansCode = oPaymentMeansCode.Value.ToString();
          }
        }

      }

      return new ZUGFeRDHelper.PaymentConditions(oClientInfo, this.InvoiceDate, mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms,
        lDefaultPaymentCondition, sPaymentMeansCode);
    }

    /// <summary>
    /// Appends a note to the exchanged document. An empty note is ignored, and a missing document
    /// is created with room for exactly this note.
    /// </summary>
    public void AddHeaderNote(String sNote)
    {
      if (sNote.bIsNotNullOrEmpty())
      {
        NoteType oNote = new NoteType() { Content = new TextType() { Value = sNote } };

        if (CrossIndustryDocumentType.ExchangedDocument == null)
        {
          CrossIndustryDocumentType.ExchangedDocument = new ExchangedDocumentType()
          {
            IncludedNote = new NoteType[1]
          };
        }
        else
        {
          NoteType[] oAll = CrossIndustryDocumentType.ExchangedDocument.IncludedNote;
          // Also handles a document whose note array is null by growing it to length 1.
          Array.Resize(ref oAll, (oAll == null ? 0 : oAll.Length) + 1);
          CrossIndustryDocumentType.ExchangedDocument.IncludedNote = oAll;
        }
        CrossIndustryDocumentType.ExchangedDocument.IncludedNote[CrossIndustryDocumentType.ExchangedDocument.IncludedNote.GetUpperBound(0)] = oNote;
      }
    }

    /// <summary>
    /// Attaches the sales order PDF and the order's additional documents as embedded binary
    /// references, after any references already present.
    /// </summary>
    public void AddOrderDocuments(ClientInfo oClientInfo, Int32 lOrderID)
    {
      ReferencedDocumentType[] oReferencedDocumentTypes = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.AdditionalReferencedDocument;
      if (oReferencedDocumentTypes == null)
      {
        oReferencedDocumentTypes = new ReferencedDocumentType[0];
      }
      // The PDF is named after the order number with ".pdf" and uses the order ID as its issuer
      // ID. When no PDF is produced, no entry is added.
      dorrador.Sys.Print.PdfDocument.PDFDocument oPDFDocument = ToolFunctions.goGetSalesOrderPDF(oClientInfo, lOrderID);
      if (oPDFDocument != null)
      {
        Array.Resize(ref oReferencedDocumentTypes, oReferencedDocumentTypes.Length + 1);
        ReferencedDocumentType oReferencedDocumentType = new ReferencedDocumentType();
        oReferencedDocumentTypes[oReferencedDocumentTypes.GetUpperBound(0)] = oReferencedDocumentType;
        string sPOName = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), "", wfEnumDataSources.wfDataSourceClient);
        oReferencedDocumentType.AttachmentBinaryObject = new BinaryObjectType() { Value = oPDFDocument.oPDFStream(), filename = sPOName + ".pdf", mimeCode = "application/pdf" };
        oReferencedDocumentType.Name = new TextType[1] { new TextType() { Value = sPOName } };
        oReferencedDocumentType.TypeCode = new DocumentCodeType() { Value = DocumentCodeContentType.Item916 };
        oReferencedDocumentType.IssuerAssignedID = new IDType() { Value = lOrderID.ToString() };
      }
      // Additional documents without binary data are skipped. The others use their name as the
      // file name and their type description as the MIME code.
      ZUGFeRDHelper.AdditionalReferencedDocument[] oAdditionalSalesOrderDocuments = ZUGFeRDHelper.mGetAdditionalReferencedDocuments(oClientInfo, lOrderID);
      if (oAdditionalSalesOrderDocuments != null && oAdditionalSalesOrderDocuments.Length > 0)
      {

        foreach (ZUGFeRDHelper.AdditionalReferencedDocument oAdditionalReferencedDocument in oAdditionalSalesOrderDocuments)
        {
          byte[] abDocument = dorrador.Sys.Document.DocumentTools.galGetDocumentBinaryData(oClientInfo, oAdditionalReferencedDocument.DocumentID);
          if (abDocument != null)
          {
            Array.Resize(ref oReferencedDocumentTypes, oReferencedDocumentTypes.Length + 1);
            ReferencedDocumentType oReferencedDocumentType = new ReferencedDocumentType();
            oReferencedDocumentTypes[oReferencedDocumentTypes.GetUpperBound(0)] = oReferencedDocumentType;
            oReferencedDocumentType.AttachmentBinaryObject = new BinaryObjectType()
            {
              Value = abDocument,
              filename = oAdditionalReferencedDocument.Name,
              mimeCode = oAdditionalReferencedDocument.DocumentTypeDesc
            };
            oReferencedDocumentType.Name = new TextType[1] { new TextType() { Value = oAdditionalReferencedDocument.Name } };
            oReferencedDocumentType.TypeCode = new DocumentCodeType() { Value = DocumentCodeContentType.Item916 };
            oReferencedDocumentType.IssuerAssignedID = new IDType() { Value = oAdditionalReferencedDocument.DocumentID.ToString() };
          }
        }
      }
      // The array is always written back, so an agreement without references ends up with an empty
      // array rather than null.
      CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.AdditionalReferencedDocument = oReferencedDocumentTypes;
    }




    #endregion //Public Methods
  }
}
