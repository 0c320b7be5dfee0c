/*
 * Builds XRechnung 2.0 invoice documents in the cross-industry XML model, and reads them back. The
 * sales-order constructor fills an in-memory CrossIndustryInvoiceType from order properties and
 * database lookups. It does this in a fixed order: context, header, delivery (which creates the
 * transaction object), agreement, settlement, line items, references, and finally the totals
 * computed from what the earlier steps wrote. The other constructors deserialize existing XML into
 * the same model. The lookup and import methods then resolve the trading parties to customer or
 * supplier records and turn the invoice into a purchase order or into temporary accounting-import
 * rows. Some steps share data through client values: lGetTradePartyId stores the payment
 * conditions and reference order, and lCreateOrder reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.TalsaLor.Purchase.PurchaseReceipts;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.OrderTools.XRechnung20
{
    /// <summary>
    /// Wraps the single CrossIndustryInvoiceType held in mDocument. Every property and method reads
    /// or writes through that object, so an instance is only usable after one of the constructors
    /// has filled it.
    /// </summary>
    public class Document : IDocument
    {
        //ZUGFeRD 2.1
        internal static readonly string sInvoiceNamespace = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        /// <summary>
        /// Namespace URIs registered for the rsm and ram prefixes in XmlSerializerNamespaces. They
        /// are internal so other types in the assembly can use the same values.
        /// </summary>
        internal static readonly string sReusableAggregateBusinessInformationEntityNamespace = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        /// <summary>
        /// The model all members work on. After the parameterless constructor its child elements
        /// are null until a builder method creates them, which is why the builder calls must run in
        /// order.
        /// </summary>
        private CrossIndustryInvoiceType mDocument;
        /// <summary>
        /// Prefix map built lazily by the XmlSerializerNamespaces property and reused for every
        /// serialization of this instance.
        /// </summary>
        private System.Xml.Serialization.XmlSerializerNamespaces mXmlSerializerNamespaces;

        /// <summary>
        /// Guideline identifier that mAddGuidelineSpecifiedDocumentContextParameter writes into the
        /// document context. Because the property is virtual, a derived class can return another
        /// identifier, and every document it builds then carries that value.
        /// </summary>
        public virtual string sDocumentContextParameterType => "urn:cen.eu:en16931:2017#compliant#urn:xoev-de:kosit:standard:xrechnung_2.0";

        /// <summary>
        /// Creates only the empty root. The builder constructor chains here so mDocument exists
        /// before any mAdd method assigns children to it.
        /// </summary>
        public Document()
        {
            mDocument = new CrossIndustryInvoiceType();
        }

        /// <summary>
        /// Lazy caches for the party ID and name lists. Each is filled on the first call of its Get
        /// method and the same list is returned afterwards, so party changes made after that call
        /// are not reflected.
        /// </summary>
        private List<string> mSupplierIds;
        private List<string> mCustomerIds;
        private List<string> mSupplierNames;
        private List<string> mCustomerNames;
        /// <summary>
        /// Namespace URIs for the udt and qdt prefixes.
        /// </summary>
        private const string msUnqualifiedDataTypeNamespace = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        private const string msQualifiedDataTypeNamespace100 = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

        /// <summary>
        /// Prefix map passed to every Serialize call, so output uses the qdt, rsm, ram, xs and udt
        /// prefixes instead of generated ones. It is created on first access and then kept.
        /// </summary>
        private System.Xml.Serialization.XmlSerializerNamespaces XmlSerializerNamespaces
        {
            get
            {
                if (mXmlSerializerNamespaces == null)
                {
                    mXmlSerializerNamespaces = new System.Xml.Serialization.XmlSerializerNamespaces();
                    mXmlSerializerNamespaces.Add("qdt", msQualifiedDataTypeNamespace100);
                    mXmlSerializerNamespaces.Add("rsm", sInvoiceNamespace);
                    mXmlSerializerNamespaces.Add("ram", sReusableAggregateBusinessInformationEntityNamespace);
                    mXmlSerializerNamespaces.Add("xs", "http://www.w3.org/2001/XMLSchema");
                    mXmlSerializerNamespaces.Add("udt", msUnqualifiedDataTypeNamespace);
                }

                return mXmlSerializerNamespaces;
            }
        }

        public CrossIndustryInvoiceType CrossIndustryDocumentType
        {
            get
            {
                return mDocument;
            }
        }

        /// <summary>
        /// Shortcut to the header agreement. The transaction object must already exist, so it can
        /// only be read after mAddApplicableSupplyChainTradeDelivery has run or after
        /// deserialization.
        /// </summary>
        private HeaderTradeAgreementType mFirstSupplyChainTradeAgreement
        {
            get
            {
                return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement;
            }
        }

        /// <summary>
        /// Shortcut to the header billing period, which is null unless a contract period was added
        /// or read.
        /// </summary>
        private SpecifiedPeriodType mFirstBillingSpecifiedPeriod
        {
            get
            {
                return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod;
            }
        }

        /// <summary>
        /// Issue date of the exchanged document, converted through the dtGetDate and SetDate
        /// helpers. Both directions need ExchangedDocument and IssueDateTime to be present.
        /// </summary>
        public DateTime InvoiceDate
        {
            get
            {
                return mDocument.ExchangedDocument.IssueDateTime.dtGetDate();
            }
            set
            {
                mDocument.ExchangedDocument.IssueDateTime.SetDate(value);
            }
        }

        /// <summary>
        /// Despatch advice date. Neither accessor checks the intermediate elements, so the despatch
        /// advice reference and its formatted date must exist.
        /// </summary>
        public DateTime DespatchDate
        {
            get
            {
                return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DespatchAdviceReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
            }
            set
            {
                mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DespatchAdviceReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value);
            }
        }

        /// <summary>
        /// Returns the delivery note date if present, otherwise the actual delivery event date,
        /// otherwise DateTime.MinValue. Callers such as lCreateOrder treat MinValue as no date.
        /// </summary>
        public DateTime DeliveryDate
        {
            get
            {
                DateTime result = DateTime.MinValue;

                // Both the reference and its formatted date are tested, because either may be
                // missing in an imported invoice.
                if(mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime != null)
                {
                    result = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
                }

                // A delivery note date that converts to MinValue counts as missing, so the
                // delivery event is tried as the second source.
                if (result == DateTime.MinValue)
                {
                    if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
                    {
                        result = mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.dtGetDate();
                    }
                }

                return result;
            }
            // The setter writes only to the delivery note path, never to the delivery event, and
            // that path must already exist.
            set
            {
                mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value);
            }
        }

        /// <summary>
        /// Date of the buyer order reference, or MinValue when the reference or its date is absent.
        /// lCreateOrder and the accounting import then use the invoice date as booking date.
        /// </summary>
        public DateTime BuyerOrderDate
        {
            get
            {
                if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime != null)
                {
                    return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
                }
                return DateTime.MinValue;
            }
            set
            {
                mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value);
            }
        }

        /// <summary>
        /// Seller order date. Both accessors need the seller order reference and its formatted date
        /// to exist.
        /// </summary>
        public DateTime SellerOrderDate
        {
            get
            {
                return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
            }
            set
            {
                mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerOrderReferencedDocument.FormattedIssueDateTime.DateTimeString.SetDate(value);
            }
        }

        /// <summary>
        /// Completion date of the exchanged document's effective period. The period element must be
        /// present.
        /// </summary>
        public DateTime CompleteDate
        {
            get
            {
                return mDocument.ExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.dtGetDate();
            }
            set
            {
                mDocument.ExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.SetDate(value);
            }
        }

        /// <summary>
        /// Due date read from the end of the header billing period. Returns MinValue without a
        /// period or end date, and the import methods then fall back to the invoice date as valuta
        /// date.
        /// </summary>
        public DateTime DueDate
        {
            get
            {
                if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime != null)
                {
                    return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime.dtGetDate();
                }
                return DateTime.MinValue;
            }
            set
            {
                mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.BillingSpecifiedPeriod.CompleteDateTime.SetDate(value);
            }
        }

        /// <summary>
        /// Only the occurrence date is checked, so the delivery event itself must exist. The
        /// builder creates that event only when the order has a delivery date.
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
            set
            {
                mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.SetDate(value);
            }
        }

        /// <summary>
        /// Invoice currency as the enum member name, or an empty string when no currency code
        /// element exists.
        /// </summary>
        public string CurrUnit
        {
            get
            {
                if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode != null)
                {
                    return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode.Value.ToString();
                }
                return string.Empty;
            }
            set
            {
                // A value that is not a CurrencyCodeContentType member name is ignored and leaves
                // the currency unchanged. A valid value needs the currency code element to exist
                // already.
                if (Enum.TryParse<CurrencyCodeContentType>(value, out CurrencyCodeContentType cur))
                {
                    mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceCurrencyCode.Value = cur;
                }
            }
        }

        /// <summary>
        /// Sums the grand total amounts that carry either no currency ID or the invoice currency.
        /// Example: entries of 100 in the invoice currency, 5 without currency and 20 in another
        /// currency give 105. Returns 0 when the summation or its grand total is missing.
        /// </summary>
        public decimal GrandTotalAmount
        {
            get
            {
                decimal result = 0;

                // Read once before the loop, so every amount is compared with the same currency
                // string.
                string currUnit = this.CurrUnit;

                TradeSettlementHeaderMonetarySummationType oSummation = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation;

                if (oSummation != null && oSummation.GrandTotalAmount != null)
                {
                    foreach (AmountType oAmount in oSummation.GrandTotalAmount)
                    {
                        if (oAmount.currencyID == null || oAmount.currencyID == currUnit)
                            result += oAmount.Value;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns mlSchema, which is only set by its field initializer.
        /// </summary>
        public int Schema
        {
            get
            {
                return mlSchema;
            }
        }

        /// <summary>
        /// One serializer for the root type. The field initializer runs before any constructor
        /// body, so every deserializing constructor and both writers can use it.
        /// </summary>
        private System.Xml.Serialization.XmlSerializer mSerializer = new System.Xml.Serialization.XmlSerializer(typeof(CrossIndustryInvoiceType));
        private int mlSchema = 4;

        /// <summary>
        /// Builds the invoice from a sales order, and the order of steps matters. Two flags are
        /// stored on the order member first because later steps read them.
        /// mAddApplicableSupplyChainTradeDelivery creates the transaction object that all following
        /// steps write into. mAddMonetarySummation runs last because it totals the tax, line and
        /// allowance data written before it.
        /// </summary>
        public Document(ClientInfo oClientInfo, SalesOrder oOrder) : this()
        {
            // With gross prices (PriceType set), the helper recalculates the order before any
            // amount is read, so every later step sees the recalculated values.
            bool bPriceType = oOrder.oMember.get_bProp("PriceType", false);
            if (bPriceType)
            {
                ZUGFeRDHelper.mRecalcOrder(oClientInfo, oOrder);
            }

            // Copies the order type's Fincancials value onto the order member. Every sign flip in
            // the builder (quantities, line totals, tax bases, header sums) tests this value for
            // being greater than 0.
            oOrder.oMember.set_Prop("Fincancials", DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdSalesOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient));
            // Stores the general setting on the order, so the settlement and product-line builders
            // read the billing-period switch from the order member.
            oOrder.oMember.set_Prop("AddBillingSpecifiedPeriod", dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "AddBillingSpecifiedPeriod", false, 0, 0));

            mAddGuidelineSpecifiedDocumentContextParameter(oOrder.oMember);
            //Header
            mAddHeaderExchangedDocument(oClientInfo, oOrder.oMember);
            // Must come before the agreement and settlement steps, because it assigns a new
            // SupplyChainTradeTransaction and would discard anything written to the old one.
            mAddApplicableSupplyChainTradeDelivery(oClientInfo, oOrder.oMember);
            // Builds the seller and buyer parties. mAddReferencedDocuments later adds references
            // to the same agreement object.
            mAddSupplyChainTradeAgreementType(oClientInfo, oOrder.oMember);
            // Creates the header settlement, including payment means, payment terms and the
            // per-rate tax list that mAddMonetarySummation later compares against the order's tax
            // sum.
            mAddApplicableSupplyChainTradeSettlement(oClientInfo, oOrder);

            //Position
            mHandlePositions(oClientInfo, oOrder);

            //Footer
            mAddReferencedDocuments(oClientInfo, oOrder.oMember);

            //Summen
            mAddMonetarySummation(oClientInfo, oOrder);
        }

        /// <summary>
        /// Turns order positions into line items and header allowance or charge entries. Deleted
        /// and internal positions are skipped. Types 1, 2 and 3 become product lines, and sum
        /// positions with an amount become header entries. Text, external, assembly and unknown
        /// types add nothing. Each array is assigned only when non-empty, so otherwise the element
        /// stays null, which the later loops test for.
        /// </summary>
        private void mHandlePositions(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            List<SupplyChainTradeLineItemType> oLineItems = new List<SupplyChainTradeLineItemType>();
            List<TradeAllowanceChargeType> oFooter = new List<TradeAllowanceChargeType>();

            foreach (SalesOrderPos oPos in oOrder.Positions)
            {
                if (oPos.oMember.get_lProp("PosDeleted", 0) != 0 || oPos.oMember.get_bProp("IsInternalPos", false))
                {
                    continue;
                }

                int lPosType = oPos.oMember.get_lProp("PosType", 0);
                switch (lPosType)
                {
                    case 1:
                    case 2:
                    case 3:
                        {
                            oLineItems.Add(mGetProductPosition(oClientInfo, oOrder, oPos));
                            break;
                        }
                    case (int)ZUGFeRDEnums.wfPosType.Sum:
                        {
                            // mGetSumPosition returns null for sums without an amount, so those
                            // are left out of the footer list.
                            TradeAllowanceChargeType oSum = mGetSumPosition(oClientInfo, oPos);
                            if (oSum != null)
                            {
                                oFooter.Add(oSum);
                            }
                            break;
                        }
                    case (int)ZUGFeRDEnums.wfPosType.Text:
                        break;
                    case (int)ZUGFeRDEnums.wfPosType.External:
                        break;
                    case (int)ZUGFeRDEnums.wfPosType.Assembly:
                        break;
                    default:
                        break;
                }
            }

            // Replaces any existing line item array only when at least one product line was built.
            if (oLineItems.Count > 0)
            {
                this.CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem = oLineItems.ToArray();
            }

            if (oFooter.Count > 0)
            {
                this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge = oFooter.ToArray();
            }
        }

        /// <summary>
        /// Maps a sum position to a header allowance or charge. DiscountType ExtraCharge gives a
        /// charge; every other type gives an allowance with the stored amount's sign flipped. The
        /// percent, basis price and amount are copied, the reason falls back to a fixed word when
        /// name1 is empty, and tax data comes from the nearest preceding product position.
        /// </summary>
        private TradeAllowanceChargeType mGetSumPosition(ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            decimal cDiscountS = oPos.oMember.get_cProp("DiscountS", decimal.Zero);

            // Returns null instead of an empty entry, so mHandlePositions can drop sums without an
            // amount.
            if (cDiscountS == decimal.Zero) return null;
            decimal cDiscount = oPos.oMember.get_cProp("Discount", decimal.Zero);
            int lDiscountType = oPos.oMember.get_lProp("DiscountType", 0);
            decimal cPrice = oPos.oMember.get_cProp("Price", decimal.Zero);
            string sName = oPos.oMember.get_sProp("name1", "");
            int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
            TradeAllowanceChargeType oSum = new TradeAllowanceChargeType() { ChargeIndicator = new IndicatorType() };

            switch (lDiscountType)
            {
                case (int)ZUGFeRDEnums.wfPosDiscountType.ExtraCharge:
                    oSum.ChargeIndicator.Item = true;
                    break;
                case (int)ZUGFeRDEnums.wfPosDiscountType.Discount:
                default:
                    oSum.ChargeIndicator.Item = false;
                    // Allowances get the negated amount, so a stored DiscountS of -5 becomes 5,
                    // while charges keep theirs. mAddMonetarySummation takes the absolute value of
                    // the summed allowance and charge totals.
                    cDiscountS = cDiscountS * -1;
                    break;
            }

            // Without a name, the reason becomes the discount type word, or Sum for unknown types.
            if (string.IsNullOrEmpty(sName))
            {
                switch (lDiscountType)
                {
                    case (int)ZUGFeRDEnums.wfPosDiscountType.ExtraCharge:
                        sName = "ExtraCharge";
                        break;
                    case (int)ZUGFeRDEnums.wfPosDiscountType.Discount:
                        sName = "Discount";
                        break;
                    default:
                        sName = "Sum";
                        break;
                }
            }
            oSum.Reason = new TextType() { Value = sName };
            oSum.CalculationPercent = new PercentType() { Value = cDiscount };
            // These amounts carry no currency ID. Among the amounts this builder writes, only the
            // header tax total in mAddMonetarySummation gets one.
            oSum.BasisAmount = new AmountType() { Value = cPrice, currencyID = null };
            oSum.ActualAmount = new AmountType() { Value = cDiscountS, currencyID = null };
            oSum.BasisQuantity = null;
            oSum.ReasonCode = null;

            // The position's own TaxKey only decides whether tax data is attached. The key
            // actually used comes from the query below.
            if (lTaxKey > 0)
            {
                int lPosIndex = oPos.oMember.get_lProp("PosIndex", 0);
                int lOrderID = oPos.oMember.get_lProp("OrderID", 0);
                // Selects product positions of the same order that have a tax key and a lower
                // PosIndex. With TOP 1 and the descending sort, this is the product line directly
                // before the sum. Example: a sum at PosIndex 40, after products at 10 and 30,
                // takes the tax key of position 30.
                string sClause = "PosType IN (1,2,3) AND TaxKey>0 AND OrderID=" + lOrderID.ToString() + " AND PosIndex<" + lPosIndex.ToString();
                FastRecordset frsTest = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 1 TaxKey", "tdSalesOrderPos", sClause, string.Empty, "PosIndex desc", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // When no product line precedes the sum, CategoryTradeTax stays unset.
                if (!frsTest.EOF)
                {
                    lTaxKey = frsTest[0].lValue;

                    decimal cTaxPercent = dorrador.Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
                    // The helper's category code is parsed by enum member name. If it is not a
                    // member, no tax element is attached.
                    if (Enum.TryParse<TaxCategoryCodeContentType>(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxPercent), out TaxCategoryCodeContentType cat))
                    {
                        TradeTaxType oTax = new TradeTaxType()
                        {
                            TypeCode = new TaxTypeCodeType() { Value = TaxTypeCodeContentType.VAT },
                            CategoryCode = new TaxCategoryCodeType() { Value = cat },
                            RateApplicablePercent = new PercentType() { Value = cTaxPercent }
                        };

                        oSum.CategoryTradeTax = oTax;
                    }
                }
            }
            return oSum;
        }

        /// <summary>
        /// Builds a line item for a text position that carries only the line ID and notes. PosText,
        /// name1 and name2 each add a note when non-empty, in that order, so the array has zero to
        /// three entries and stays null when all three are empty.
        /// </summary>
        private SupplyChainTradeLineItemType mGetTextPosition(ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            SupplyChainTradeLineItemType oLineItem = new SupplyChainTradeLineItemType()
            {
                AssociatedDocumentLineDocument = new DocumentLineDocumentType()
                {

                    LineID = new IDType() { Value = oPos.oMember.get_sProp("PosIndex", "") },
                }
            };

            NoteType[] oDocumentNotes = null;
            string name = oPos.oMember.get_sProp("PosText", "");
            if (!string.IsNullOrEmpty(name))
            {
                oDocumentNotes = new NoteType[1];
                oDocumentNotes[0] = new NoteType() { Content = new TextType() { Value = name } };
            }

            name = oPos.oMember.get_sProp("name1", "");
            if (!string.IsNullOrEmpty(name))
            {
                if (oDocumentNotes == null)
                {
                    oDocumentNotes = new NoteType[1];
                }
                else
                {
                    // Grows the array by one, so GetUpperBound below addresses the new last slot.
                    Array.Resize<NoteType>(ref oDocumentNotes, oDocumentNotes.Length + 1);
                }
                oDocumentNotes[oDocumentNotes.GetUpperBound(0)] = new NoteType() { Content = new TextType() { Value = name } };
            }

            name = oPos.oMember.get_sProp("name2", "");
            if (!string.IsNullOrEmpty(name))
            {
                if (oDocumentNotes == null)
                {
                    oDocumentNotes = new NoteType[1];
                }
                else
                {
                    Array.Resize<NoteType>(ref oDocumentNotes, oDocumentNotes.Length + 1);
                }
                oDocumentNotes[oDocumentNotes.GetUpperBound(0)] = new NoteType() { Content = new TextType() { Value = name } };
            }


            oLineItem.AssociatedDocumentLineDocument.IncludedNote = oDocumentNotes;

            return oLineItem;
        }

        /// <summary>
        /// Builds a product line item with identification and texts, quantity and unit, an optional
        /// billing period, tax, gross and net price with the position discount, and the line total
        /// that mAddMonetarySummation adds up. Quantities are negated for Fincancials orders and
        /// again for a negative price, so the written price is not negative.
        /// </summary>
        private SupplyChainTradeLineItemType mGetProductPosition(ClientInfo oClientInfo, SalesOrder oOrder, SalesOrderPos oPos)
        {
            SupplyChainTradeLineItemType oLineItem = new SupplyChainTradeLineItemType()
            {
                AssociatedDocumentLineDocument = new DocumentLineDocumentType()
                {
                    LineID = new IDType() { Value = oPos.oMember.get_sProp("PosIndex", "") },
                },
                SpecifiedLineTradeAgreement = new LineTradeAgreementType(),
                SpecifiedTradeProduct = new TradeProductType(),
            };

            int lProductID = oPos.oMember.get_lProp("ProductID", 0);

            // The global ID is written only when the helper finds an EAN for this product and
            // unit.
            string sProductEANNumber = ZUGFeRDHelper.sGetProductEANNumber(oClientInfo, lProductID, oPos.oMember.get_sProp("Unit", ""));
            if (!string.IsNullOrEmpty(sProductEANNumber))
            {
                oLineItem.SpecifiedTradeProduct.GlobalID = new IDType() { Value = sProductEANNumber, schemeID = "0160" };
            }

            NoteType[] oDocumentNotes = null;
            string name = oPos.oMember.get_sProp("name1", "");
            if (!string.IsNullOrEmpty(name))
            {
                oLineItem.SpecifiedTradeProduct.Name = new TextType() { Value = name };
            }



            // PosText may contain HTML. It is converted to plain text and dropped if nothing
            // remains, so markup-only text gives no description.
            name = oPos.oMember.get_sProp("PosText", "");
            if (!string.IsNullOrEmpty(name))
            {
                name = StringFunctions.gsConvertHTML2Plain(name);
                if (!string.IsNullOrEmpty(name)) oLineItem.SpecifiedTradeProduct.Description = new TextType() { Value = name };
            }

            // name2 becomes a single line note rather than part of the product name.
            name = oPos.oMember.get_sProp("name2", "");
            if (!string.IsNullOrEmpty(name))
            {
                oDocumentNotes = new NoteType[1];
                oDocumentNotes[0] = new NoteType() { Content = new TextType() { Value = name } };
            }
            oLineItem.AssociatedDocumentLineDocument.IncludedNote = oDocumentNotes;



            decimal cQuantity = oPos.oMember.get_cProp("Quantity", decimal.Zero);
            decimal cPrice = oPos.oMember.get_cProp("Price", decimal.Zero);
            decimal cPriceUnit = oPos.oMember.get_cProp("PriceUnit", decimal.Zero);
            // A price unit of 0 is treated as 1, so neither price gets a zero basis quantity.
            if (cPriceUnit == decimal.Zero)
            {
                cPriceUnit = 1;
            }
            decimal cPriceS = oPos.oMember.get_cProp("PriceS", decimal.Zero);
            decimal cDiscountS = oPos.oMember.get_cProp("DiscountS", decimal.Zero);
            decimal cDiscount = oPos.oMember.get_cProp("Discount", decimal.Zero);
            int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
            string sUnit = oPos.oMember.get_sProp("Unit", "");

            // Fincancials order types negate the quantity.
            if (oOrder.oMember.get_lProp("Fincancials", 0) > 0)
            {
                cQuantity = -cQuantity;
            }

            // A negative price is made positive by moving its sign to the quantity. Example: price
            // -10 and quantity 2 become price 10 and quantity -2. In a Fincancials order the
            // quantity is first flipped to -2 and then back to 2.
            if (cPrice < decimal.Zero)
            {
                cPrice = -cPrice;
                cQuantity = -cQuantity;
            }

            // May return an empty code, and then no billed quantity element is written at all.
            string sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);

            decimal cTaxPercent = decimal.Zero;
            oLineItem.SpecifiedLineTradeSettlement = new LineTradeSettlementType();

            // The line billing period comes from the contract results of the order that owns the
            // referenced position (ReferencePosID), not from this order. The first row's start and
            // end dates are used.
            if (oOrder.oMember.get_bProp("AddBillingSpecifiedPeriod", false))
            {
                int lBillingOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdSalesOrderPos", "OrderPosID=" + oPos.oMember.get_lProp("ReferencePosID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lBillingOrderID > 0)
                {
                    FastRecordset frsBillingData = DataMethods.gfrsGetFastRecordset(oClientInfo, "StartDate,EndDate", "tdSalesOrderContractResults", "OrderID=" + lBillingOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!frsBillingData.EOF)
                    {
                        oLineItem.SpecifiedLineTradeSettlement.BillingSpecifiedPeriod = mGetBillingSpecifiedPeriod(frsBillingData[0].dtValue, frsBillingData[1].dtValue);
                    }
                }
            }

            // Without a tax key the rate stays 0, but the category helper is still asked, so a
            // category may be written with rate 0.
            if (lTaxKey > 0)
            {
                cTaxPercent = dorrador.Sys.Main.Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            if (Enum.TryParse<TaxCategoryCodeContentType>(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxPercent), out TaxCategoryCodeContentType cat))
            {
                TradeTaxType oTax = new TradeTaxType()
                {
                    TypeCode = new TaxTypeCodeType() { Value = TaxTypeCodeContentType.VAT },
                    CategoryCode = new TaxCategoryCodeType() { Value = cat },
                    RateApplicablePercent = new PercentType() { Value = cTaxPercent }
                };

                oLineItem.SpecifiedLineTradeSettlement.ApplicableTradeTax = new TradeTaxType[1];
                oLineItem.SpecifiedLineTradeSettlement.ApplicableTradeTax[0] = oTax;
            }



            // Gross price per price unit, with the position discount attached as a single
            // allowance or charge entry.
            TradePriceType oTicket = new TradePriceType()
            {
                ChargeAmount = new AmountType() { Value = cPrice, currencyID = null },
                BasisQuantity = new QuantityType() { Value = cPriceUnit, unitCode = null }
            };

            // Discount amount per price unit. Example: price 100 with Discount 10 gives 10. Only a
            // negative percentage sets the charge indicator, and it also gives a negative amount.
            decimal cDiscountValue = (decimal)(cDiscount * cPrice / 100);
            TradeAllowanceChargeType oAllowance = new TradeAllowanceChargeType()
            {
                ChargeIndicator = new IndicatorType() { Item = (cDiscount < decimal.Zero) },
                ActualAmount = new AmountType() { Value = cDiscountValue, currencyID = null }
            };

            oTicket.AppliedTradeAllowanceCharge = new TradeAllowanceChargeType[1];
            oTicket.AppliedTradeAllowanceCharge[0] = oAllowance;
            oLineItem.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice = oTicket;

            // Net price after the percentage. Example: price 100 with Discount 10 gives 100 × 0.9
            // = 90; Discount -5 gives 105.
            decimal cNetPrice = cPrice * (decimal)(1 - cDiscount / 100);
            oTicket = new TradePriceType()
            {
                ChargeAmount = new AmountType() { Value = cNetPrice, currencyID = null },
                BasisQuantity = new QuantityType() { Value = cPriceUnit, unitCode = null }
            };
            oLineItem.SpecifiedLineTradeAgreement.NetPriceProductTradePrice = oTicket;

            // BilledQuantity is written only with a resolved unit code; otherwise the line has no
            // delivery element.
            if (!string.IsNullOrEmpty(sQuantityUnitCode))
            {
                oLineItem.SpecifiedLineTradeDelivery = new LineTradeDeliveryType()
                {
                    BilledQuantity = new QuantityType() { Value = cQuantity, unitCode = sQuantityUnitCode }
                };
            }

            string sProductNumber = oPos.oMember.get_sProp("ProductNumber", "");
            string sCustomerProductNumber = oPos.oMember.get_sProp("ReferenceNumber", "");
            // Seller and buyer product numbers are written only when present.
            if (sProductNumber.bIsNotNullOrEmpty()) oLineItem.SpecifiedTradeProduct.SellerAssignedID = new IDType() { Value = sProductNumber };
            if (!string.IsNullOrEmpty(sCustomerProductNumber))
            {
                oLineItem.SpecifiedTradeProduct.BuyerAssignedID = new IDType() { Value = sCustomerProductNumber };
            }

            // Both elements are set to null, so no referenced products or characteristics are
            // serialized for the line.
            oLineItem.SpecifiedTradeProduct.IncludedReferencedProduct = null;

            oLineItem.SpecifiedTradeProduct.ApplicableProductCharacteristic = null;

            // Amount for PostCalculation
            oLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation = new TradeSettlementLineMonetarySummationType();
            TradeSettlementLineMonetarySummationType oPosSummation = oLineItem.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation;
            // The line total is PriceS plus DiscountS, taken from the stored position sums rather
            // than recomputed from price and quantity. Example: PriceS 200 and DiscountS -20 give
            // 180. For Fincancials orders the result is negated.
            decimal cAmount = cPriceS + cDiscountS;
            if (oOrder.oMember.get_lProp("Fincancials", 0) > 0)
            {
                cAmount = -cAmount;
            }
            oPosSummation.LineTotalAmount = new AmountType() { Value = cAmount, currencyID = null };

            return oLineItem;
        }

        /// <summary>
        /// Builds one product characteristic per variant of a position that has a product and
        /// variants. A description prefers the customer-specific text and falls back to the general
        /// variant text; variants with neither are skipped. The name is the translated word plus a
        /// running number that counts only added variants, so skipping the second of three gives 1
        /// and 2. Returns null when nothing was added.
        /// </summary>
        private ProductCharacteristicType[] mAddProductCharacteristics(ClientInfo oClientInfo, SalesOrderPos oPos, int lCustomerID)
        {
            int lProductID = oPos.oMember.get_lProp("ProductID", 0);
            bool bHasVariants = oPos.oMember.get_bProp("HasVariants", false);
            if (lProductID == 0 || !bHasVariants)
            {
                return null;
            }

            string sUnit = oPos.oMember.get_sProp("Unit", "");

            string sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);

            List<ProductCharacteristicType> oCharacteristics = new List<ProductCharacteristicType>();
            // Translated once before the loop; the space separates it from the running number.
            string sCharacteristicTypeName = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Variante") + " ";
            int i = 0;
            foreach (SalesOrderPosVar varpos in oPos.Variants)
            {
                int lVariantID = varpos.oMember.get_lProp("VariantID", 0);
                if (lVariantID > 0)
                {
                    string sDesc = DataMethods.gsGetDBValue(oClientInfo, "CustomerVariantDesc", "tdProductCustomerVariants", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (string.IsNullOrEmpty(sDesc))
                    {
                        sDesc = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + lVariantID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }

                    if (!string.IsNullOrEmpty(sDesc))
                    {
                        ProductCharacteristicType productCharacteristicType = new ProductCharacteristicType()
                        {
                            Description = new TextType() { Value = sCharacteristicTypeName + (++i).ToString() },
                            Value = new TextType() { Value = sDesc },
                            ValueMeasure = new MeasureType() { unitCode = sQuantityUnitCode, Value = varpos.oMember.get_cProp("Quantity", decimal.Zero) }
                        };
                        oCharacteristics.Add(productCharacteristicType);
                    }
                }
            }
            if (oCharacteristics.Count > 0)
            {
                return oCharacteristics.ToArray();
            }
            else
            {
                return null;
            }

        }

        /// <summary>
        /// Creates a new header settlement, replacing any existing one, and fills currency, payment
        /// reference, optional billing period, payment means and the per-rate tax list. The payment
        /// means step may also write SpecifiedTradePaymentTerms onto this settlement, so it must
        /// run after the settlement is assigned.
        /// </summary>
        private void mAddApplicableSupplyChainTradeSettlement(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");

            this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement = new HeaderTradeSettlementType();
            HeaderTradeSettlementType oSettlement = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement;

            // An order currency that is not an enum member name leaves InvoiceCurrencyCode null,
            // and CurrUnit then reads as empty.
            if (Enum.TryParse<CurrencyCodeContentType>(sCurrUnit, out CurrencyCodeContentType cur))
            {
                oSettlement.InvoiceCurrencyCode = new CurrencyCodeType() { Value = cur };
            }

            // OrderDate falls back to BookingDate when unset, the same rule
            // mAddHeaderExchangedDocument uses for the issue date.
            DateTime dtOrderDate = oOrder.oMember.get_dtProp("OrderDate", new DateTime(0));
            if (dtOrderDate == DateTime.MinValue)
            {
                dtOrderDate = oOrder.oMember.get_dtProp("BookingDate", new DateTime(0));
            }

            // The payment reference is the order number, a space and the date as yyyyMMdd. For
            // example, order A-17 gives A-17 followed by eight date digits.
            oSettlement.PaymentReference = new TextType() { Value = oOrder.oMember.get_sProp("OrderNumber", "") + " "
             + dtOrderDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture) };

            // For contract billing, the first contract result row of this order supplies the
            // header billing period. DueDate later reads its end date.
            if (oOrder.oMember.get_bProp("AddBillingSpecifiedPeriod", false))
            {
                FastRecordset frsContractdata = DataMethods.gfrsGetFastRecordset(oClientInfo, "StartDate,EndDate", "tdSalesOrderContractResults", "OrderID=" + oOrder.oMember.get_lProp("OrderID", 0).ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!frsContractdata.EOF)
                {
                    oSettlement.BillingSpecifiedPeriod = mGetBillingSpecifiedPeriod(frsContractdata[0].dtValue, frsContractdata[1].dtValue);
                }
            }

            // Wrapped into a one-element array when built; null leaves the element out.
            TradeSettlementPaymentMeansType oTradeSettlementPaymentMeans = mGetTradeSettlementPaymentMeans(oClientInfo, oOrder, sCurrUnit);
            if (oTradeSettlementPaymentMeans == null)
            {
                oSettlement.SpecifiedTradeSettlementPaymentMeans = null;
            }
            else
            {
                oSettlement.SpecifiedTradeSettlementPaymentMeans = new TradeSettlementPaymentMeansType[1];
                oSettlement.SpecifiedTradeSettlementPaymentMeans[0] = oTradeSettlementPaymentMeans;
            }
            oSettlement.ApplicableTradeTax = mGetApplicableTradeTax(oClientInfo, oOrder);
        }

        /// <summary>
        /// Builds a period from two dates, both written as yyyyMMdd strings with format code 102
        /// using the helper culture.
        /// </summary>
        private SpecifiedPeriodType mGetBillingSpecifiedPeriod(DateTime dtStartDate, DateTime dtEndDate)
        {
            return new SpecifiedPeriodType()
            {
                StartDateTime = new DateTimeType()
                {
                    Item = new DateTimeTypeDateTimeString()
                    {
                        Value = dtStartDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture),
                        format = "102"
                    }
                },
                EndDateTime = new DateTimeType()
                {
                    Item = new DateTimeTypeDateTimeString()
                    {
                        Value = dtEndDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture),
                        format = "102"
                    }
                }
            };
        }

        /// <summary>
        /// Writes the header totals. Net is the order gross minus the order tax. If the per-rate
        /// tax amounts differ from the tax sum by less than 0.05, they replace it, and gross is
        /// recomputed so net stays the same. Line, charge and allowance totals are summed from what
        /// mHandlePositions wrote. The due amount equals the grand total, with nothing prepaid.
        /// </summary>
        private void mAddMonetarySummation(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            SupplyChainTradeTransactionType oTransaction = this.CrossIndustryDocumentType.SupplyChainTradeTransaction;

            string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");
            decimal cOrderSumGross = oOrder.oMember.get_cProp("OrderSumGross", decimal.Zero);
            decimal cTaxSum = oOrder.oMember.get_cProp("TaxSum", decimal.Zero);

            // Signs follow the Fincancials flag, matching the negated line totals and tax bases.
            if (oOrder.oMember.get_lProp("Fincancials", 0) > 0)
            {
                cTaxSum = -cTaxSum;
                cOrderSumGross = -cOrderSumGross;
            }
            // Net is computed before any tax adjustment and stays fixed; only tax and gross may
            // change below.
            decimal cOrderSumNet = cOrderSumGross - cTaxSum;

            if (oTransaction.ApplicableHeaderTradeSettlement.ApplicableTradeTax != null)
            {
                decimal cCalculatedAmount = 0;
                foreach (TradeTaxType oTradeTax in oTransaction.ApplicableHeaderTradeSettlement.ApplicableTradeTax)
                {
                    if (oTradeTax.CalculatedAmount != null) cCalculatedAmount += oTradeTax.CalculatedAmount.Value;
                }
                // Example: order tax 19.00 with per-rate amounts 9.52 and 9.50 (sum 19.02). The
                // gap 0.02 is below 0.05, so the tax becomes 19.02 and gross becomes 100.00 +
                // 19.02 = 119.02. A gap of 0.05 or more keeps the order values.
                if (cCalculatedAmount != cTaxSum)
                {
                    if (Math.Abs(cTaxSum - cCalculatedAmount) < 0.05M)
                    {
                        cTaxSum = cCalculatedAmount;
                        cOrderSumGross = cOrderSumNet + cTaxSum;
                    }
                }
            }

            decimal cLineTotalAmount = 0;
            decimal cChargeTotalAmount = 0;
            decimal cAllowanceTotalAmount = 0;

            // Only lines with a line summation count; text lines add nothing.
            if (oTransaction.IncludedSupplyChainTradeLineItem != null)
            {
                foreach (SupplyChainTradeLineItemType oPos in oTransaction.IncludedSupplyChainTradeLineItem)
                {
                    if(oPos.SpecifiedLineTradeSettlement != null && oPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation!=null)
                    {
                        cLineTotalAmount += oPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
                    }
                }
            }

            if (oTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge != null)
            {
                foreach (TradeAllowanceChargeType oTradeAllowanceCharge in oTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge)
                {
                    if (oTradeAllowanceCharge.ActualAmount != null)
                    {
                        // Entries without an indicator count as allowances.
                        if (oTradeAllowanceCharge.ChargeIndicator != null && oTradeAllowanceCharge.ChargeIndicator.Item == true)
                        {
                            cChargeTotalAmount += oTradeAllowanceCharge.ActualAmount.Value;
                        }
                        else
                        {
                            cAllowanceTotalAmount += oTradeAllowanceCharge.ActualAmount.Value;
                        }
                    }
                }
            }
            // Absolute values are used because the totals can come out negative depending on how
            // positions stored their amounts.
            cChargeTotalAmount = Math.Abs(cChargeTotalAmount);
            cAllowanceTotalAmount = Math.Abs(cAllowanceTotalAmount);

            oTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation = new TradeSettlementHeaderMonetarySummationType();
            TradeSettlementHeaderMonetarySummationType oSummation = oTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation;
            oSummation.LineTotalAmount = new AmountType() { Value = cLineTotalAmount, currencyID = null };
            oSummation.ChargeTotalAmount = new AmountType() { Value = cChargeTotalAmount, currencyID = null };
            oSummation.AllowanceTotalAmount = new AmountType() { Value = cAllowanceTotalAmount, currencyID = null };
            // Tax basis, grand total and tax total are one-element arrays. Only the tax total
            // carries the order currency ID.
            oSummation.TaxBasisTotalAmount = new AmountType[1];
            oSummation.TaxBasisTotalAmount[0] = new AmountType() { Value = cOrderSumNet, currencyID = null };
            oSummation.GrandTotalAmount = new AmountType[1];
            oSummation.GrandTotalAmount[0] = new AmountType() { Value = cOrderSumGross, currencyID = null };
            oSummation.TaxTotalAmount = new AmountType[1];
            oSummation.TaxTotalAmount[0] = new AmountType() { Value = cTaxSum, currencyID = sCurrUnit };

            oSummation.TotalPrepaidAmount = new AmountType()
            {
                Value = Convert.ToDecimal(0),
                currencyID = null
            };
            oSummation.DuePayableAmount = new AmountType()
            {
                Value = cOrderSumGross,
                currencyID = null
            };
        }

        /// <summary>
        /// Builds one payment term per order payment whose condition has a description. Nothing is
        /// written for a grand total of 0 or less after the Fincancials flip. A partial amount is
        /// added only when the payment sum is non-zero and differs from the gross. Example: gross
        /// 1000 with payments of 400 and 600 gives two partial amounts; a single payment of 1000
        /// gets none.
        /// </summary>
        private void mAddSpecifiedTradePaymentTerms(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            decimal cOrderSumGross = oOrder.oMember.get_cProp("OrderSumGross", decimal.Zero);
            if (oOrder.oMember.get_lProp("Fincancials", 0) > 0)
            {
                cOrderSumGross = -cOrderSumGross;
            }
            if (cOrderSumGross <= decimal.Zero) return;


            List<TradePaymentTermsType> oSpecifiedTradePaymentTerms = new List<TradePaymentTermsType>();

            foreach (SalesOrderPayment oPayment in oOrder.Payments)
            {
                int lPaymentCondition = oPayment.oMember.get_lProp("PaymentCondition", 0);
                if (lPaymentCondition > 0)
                {
                    // coalesce takes the long description and falls back to the short one. An
                    // empty result skips the payment.
                    string sCondition = DataMethods.gsGetDBValue(oClientInfo, "coalesce(ConditionDesc,ConditionShortDesc)", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(sCondition))
                    {
                        TradePaymentTermsType oPaymentTerms = new TradePaymentTermsType()
                        {
                            Description = new TextType() { Value = sCondition }
                        };

                        decimal cPaymentSum = oPayment.oMember.get_cProp("PaymentSum", decimal.Zero);
                        if (cPaymentSum != decimal.Zero && cPaymentSum != cOrderSumGross)
                        {
                            oPaymentTerms.PartialPaymentAmount = new AmountType()
                            {
                                Value = cPaymentSum,
                                currencyID = null
                            };
                        }

                        oSpecifiedTradePaymentTerms.Add(oPaymentTerms);
                    }
                }
            }
            // The terms array is replaced only when at least one term was built.
            if(oSpecifiedTradePaymentTerms.Count > 0) CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms = oSpecifiedTradePaymentTerms.ToArray();
        }


        /// <summary>
        /// Builds a cash discount term from the duration, written as a DAY measure, and the
        /// percentage.
        /// </summary>
        private TradePaymentDiscountTermsType mGetTradePaymentDiscountTerm(int lCashDiscountDuration, decimal cCashDiscountPercent)
        {
            TradePaymentDiscountTermsType oTradePaymentDiscountTerms = new TradePaymentDiscountTermsType()
            {
                BasisPeriodMeasure = new MeasureType() { unitCode = "DAY", Value = (decimal)lCashDiscountDuration },
                CalculationPercent = new PercentType() { Value = cCashDiscountPercent }
            };
            return oTradePaymentDiscountTerms;
        }

        /// <summary>
        /// Builds one tax entry per distinct category and rate from the order's tax lines. Bases
        /// are negated for Fincancials orders, and with gross prices they are reduced by the tax
        /// value to get the net base. Lines whose category cannot be mapped are skipped. The amount
        /// is recomputed from the accumulated base, rounded to two places with midpoint away from
        /// zero, instead of being taken from the order.
        /// </summary>
        private TradeTaxType[] mGetApplicableTradeTax(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            //Fincancials
            bool bIsFincancials = oOrder.oMember.get_lProp("Fincancials", 0) > 0;
            bool bGrossHandling = oOrder.oMember.get_bProp("PriceType", false);

            List<TradeTaxType> oTradeTaxTypes = new List<TradeTaxType>();
            foreach (SalesOrderTax oTax in oOrder.Taxes)
            {
                if (Enum.TryParse<TaxCategoryCodeContentType>(ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, oTax.lTaxKey, oTax.cTaxRate), out TaxCategoryCodeContentType cat))
                {
                    decimal cTaxBase = oTax.cTaxBase;
                    decimal cTaxValue = oTax.cTaxValue;
                    if (bIsFincancials)
                    {
                        cTaxBase = -cTaxBase;
                        cTaxValue = -cTaxValue;
                    }
                    // Gross handling: a stored base of 119 with tax 19 becomes 100.
                    if (bGrossHandling)
                    {
                        cTaxBase -= cTaxValue;
                    }

                    // Lines with the same category and rate merge into the first matching entry.
                    TradeTaxType typeTradeTax = mGetFirstTaxType(oTradeTaxTypes, cat, oTax.cTaxRate);
                    if (typeTradeTax == null)
                    {
                        // First entry for this category and rate. Example: base 50.00 at 19 gives
                        // 9.50.
                        cTaxValue = decimal.Round(cTaxBase * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
                        typeTradeTax = new TradeTaxType()
                        {
                            TypeCode = new TaxTypeCodeType() { Value = TaxTypeCodeContentType.VAT },
                            CategoryCode = new TaxCategoryCodeType() { Value = cat },
                            RateApplicablePercent = new PercentType() { Value = oTax.cTaxRate },
                            BasisAmount = new AmountType() { Value = cTaxBase, currencyID = null },
                            CalculatedAmount = new AmountType() { Value = cTaxValue, currencyID = null }
                        };
                        oTradeTaxTypes.Add(typeTradeTax);
                    }
                    else
                    {
                        // Adds the new base and recomputes from the total instead of adding
                        // rounded amounts. Example: a second base of 30.05 gives 80.05 × 19 / 100
                        // = 15.2095, written as 15.21.
                        typeTradeTax.BasisAmount.Value += cTaxBase;
                        cTaxValue = decimal.Round(typeTradeTax.BasisAmount.Value * oTax.cTaxRate / 100, 2, MidpointRounding.AwayFromZero);
                        typeTradeTax.CalculatedAmount.Value = cTaxValue;
                    }
                }
            }

            return oTradeTaxTypes.ToArray();
        }

        /// <summary>
        /// Linear search for the first entry with the same category and rate; null when none
        /// matches.
        /// </summary>
        private TradeTaxType mGetFirstTaxType(List<TradeTaxType> oTradeTaxTypes, TaxCategoryCodeContentType oCategoryCode, decimal cTaxRate)
        {
            foreach (TradeTaxType oType in oTradeTaxTypes)
            {
                if (oType.CategoryCode.Value == oCategoryCode && oType.RateApplicablePercent.Value == cTaxRate)
                {
                    return oType;
                }
            }
            return null;
        }

        /// <summary>
        /// Derives payment means from the order's default payment and its collection type. The type
        /// code comes from XInvoiceCode, and bank data depend on that code: card data for 48, the
        /// customer's debtor IBAN for 49 or 59 when debit advice is allowed, otherwise the seller's
        /// creditor account. Separately, a described payment condition sets one payment term with a
        /// due date. Returns null without payments, a collection type row or a mappable code.
        /// </summary>
        private TradeSettlementPaymentMeansType mGetTradeSettlementPaymentMeans(ClientInfo oClientInfo, SalesOrder oOrder, string sCurrUnit)
        {
            TradeSettlementPaymentMeansType typePayment = null;

            SalesOrderPayments oPayments = oOrder.Payments;

            if (oPayments.lCount() > 0)
            {
                SalesOrderPayment oDefaultPayment = oPayments.oDefaultPayment;

                // Declared outside the branches because the payment term below reads the mandate
                // reference from the customer bank data.
                DynamicObject oBankAcc = null;

                //Zahlungsart
                Recordset rsCollection = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCollectionTypes", "CollectionTypeID=" + oDefaultPayment.oMember.get_sProp("CollectionType", "").gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // A missing collection type leaves typePayment null, but the payment terms below
                // are still built.
                if (!rsCollection.EOF)
                {
                    int lXInvoiceCode = rsCollection.get_Item("XInvoiceCode").lValue;
                    bool bXInvoiceAddBankData = rsCollection.get_Item("XInvoiceAddBankData").bValue;
                    if (lXInvoiceCode > 0)
                    {
                        // The code is mapped by member name, Item plus the number. A number
                        // without a matching member gives no payment means.
                        if (Enum.TryParse<PaymentMeansCodeContentType>("Item" + lXInvoiceCode.ToString(), out PaymentMeansCodeContentType xInvoiceCode))
                        {
                            typePayment = new TradeSettlementPaymentMeansType();

                            typePayment.Information = new TextType() { Value = rsCollection.get_Item("CollectionTypeDesc").sValue };
                            typePayment.TypeCode = new PaymentMeansCodeType() { Value = xInvoiceCode };

                            //Bankdaten
                            if (bXInvoiceAddBankData)
                            {
                                //Kreditkarte
                                if (lXInvoiceCode == 48)
                                {
                                    // Only the first six characters of the stored card number are
                                    // written as the card ID.
                                    string cardNo = StringFunctions.Left(oDefaultPayment.oMember.get_sProp("CreditCardNumber", ""), 6);
                                    string cardHolder = oDefaultPayment.oMember.get_sProp("CreditCardHolder", "");
                                    typePayment.ApplicableTradeSettlementFinancialCard = new TradeSettlementFinancialCardType()
                                    {
                                        ID = new IDType() { Value = cardNo },
                                        CardholderName = new TextType() { Value = cardHolder }
                                    };
                                }
                                //SEPA
                                else if (rsCollection.get_Item("DebitAdviceAllowed").bValue == true && (lXInvoiceCode == 49 || lXInvoiceCode == 59))
                                {
                                    int lCustomerID = oOrder.oMember.get_lProp("CustomerID", 0);

                                    // The order's BankDataID takes precedence; the default
                                    // payment's value is used only when the order has none.
                                    int lBankDataID = oOrder.oMember.get_lProp("BankDataID", 0);
                                    if (lBankDataID == 0) lBankDataID = oDefaultPayment.oMember.get_lProp("BankDataID", 0);

                                    oBankAcc = ZUGFeRDHelper.getCustomerBankData(oClientInfo, lBankDataID, lCustomerID);
                                    string sIBAN = oBankAcc.get_sProp("BankIBAN", "");
                                    // The debtor account is written only for a non-empty IBAN. Its
                                    // presence later decides whether a mandate ID is added.
                                    if (!string.IsNullOrEmpty(sIBAN))
                                    {
                                        typePayment.PayerPartyDebtorFinancialAccount = new DebtorFinancialAccountType()
                                        {
                                            IBANID = new IDType() { Value = oBankAcc.get_sProp("BankIBAN", "") },
                                        };
                                    }
                                }
                                else
                                {
                                    // Every other code, including 49 or 59 without debit advice,
                                    // uses the seller account chosen by currency and division.
                                    int lDivisionNr = oOrder.oMember.get_lProp("DivisionNr", 0);
                                    //Bankdaten
                                    DynamicObject accountData = ZUGFeRDHelper.getBankAccount(oClientInfo, sCurrUnit, lDivisionNr);

                                    // A property set without properties means no account was
                                    // found, so no creditor elements are written.
                                    if (accountData.lPropertyCount > 0)
                                    {
                                        typePayment.PayeePartyCreditorFinancialAccount = new CreditorFinancialAccountType();

                                        if (accountData.get_sProp("BankAccountOwner", "").bIsNotNullOrEmpty())
                                        {
                                            typePayment.PayeePartyCreditorFinancialAccount.AccountName = new TextType()
                                            {
                                                Value = accountData.get_sProp("BankAccountOwner", "")
                                            };
                                        }

                                        if (accountData.get_sProp("BankIBAN", "").bIsNotNullOrEmpty()) typePayment.PayeePartyCreditorFinancialAccount.IBANID = new IDType()
                                        {
                                            Value = accountData.get_sProp("BankIBAN", "")
                                        };

                                        if (accountData.get_sProp("BankBIC", "").bIsNotNullOrEmpty())
                                        {
                                            typePayment.PayeeSpecifiedCreditorFinancialInstitution = new CreditorFinancialInstitutionType()
                                            {
                                                BICID = new IDType()
                                                {
                                                    Value = accountData.get_sProp("BankBIC", "")
                                                }
                                            };
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The payment term depends only on the default payment's condition, not on whether
                // payment means were built.
                int lPaymentCondition = oDefaultPayment.oMember.get_lProp("PaymentCondition", 0);
                if (lPaymentCondition > 0)
                {
                    string sCondition = DataMethods.gsGetDBValue(oClientInfo, "coalesce(ConditionDesc,ConditionShortDesc)", "tdPaymentConditions", "ConditionID=" + lPaymentCondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(sCondition))
                    {
                        int lPaymentTarget = oDefaultPayment.oMember.get_lProp("PaymentTarget", 0);
                        DateTime dtValutaDate = oDefaultPayment.oMember.get_dtProp("ValutaDate", new DateTime(0));
                        // The due date is the valuta date (or the booking date when unset) plus
                        // PaymentTarget days. A target of 30 moves it 30 days past the valuta
                        // date.
                        if (dtValutaDate == DateTime.MinValue)
                        {
                            dtValutaDate = oOrder.oMember.get_dtProp("BookingDate", new DateTime(0));
                        }
                        DateTimeTypeDateTimeString dateTime = new DateTimeTypeDateTimeString();
                        dateTime.SetDate(DataTypeFunctions.DateAdd("d", lPaymentTarget, dtValutaDate));

                        TradePaymentTermsType paymentTerms = new TradePaymentTermsType()
                        {
                            Description = new TextType()
                            {
                                Value = sCondition
                            },
                            DueDateDateTime = new DateTimeType()
                            {
                                Item = dateTime
                            }
                        };

                        // A mandate ID is added only together with a debtor account from the
                        // direct debit branch.
                        if (typePayment != null && typePayment.PayerPartyDebtorFinancialAccount != null)
                        {
                            if (oBankAcc != null)
                            {
                                string sSEPAMandat = oBankAcc.get_sProp("SEPAMandat", "");
                                if (!string.IsNullOrEmpty(sSEPAMandat))
                                {
                                    paymentTerms.DirectDebitMandateID = new IDType()
                                    {
                                        Value = sSEPAMandat
                                    };
                                }
                            }
                        }

                        List<TradePaymentTermsType> terms = new List<TradePaymentTermsType>();
                        terms.Add(paymentTerms);

                        // Assigns a single-term array directly on the settlement, replacing any
                        // terms there. The settlement must already exist when this method runs.
                        this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms = terms.ToArray();
                    }
                }
            }

            return typePayment;
        }

        /// <summary>
        /// Creates a new document context, replacing any existing one, with the guideline ID. A
        /// non-blank ReferenceText is also written as the business process ID.
        /// </summary>
        private void mAddGuidelineSpecifiedDocumentContextParameter(DynamicObject oMember)
        {
            this.CrossIndustryDocumentType.ExchangedDocumentContext = new ExchangedDocumentContextType();
            ExchangedDocumentContextType oContext = this.CrossIndustryDocumentType.ExchangedDocumentContext;

            oContext.GuidelineSpecifiedDocumentContextParameter = new DocumentContextParameterType() { ID = new IDType() { Value = sDocumentContextParameterType } };

            string sReferenceText = oMember.get_sProp("ReferenceText", "");
            if (!string.IsNullOrWhiteSpace(sReferenceText))
            {
                oContext.BusinessProcessSpecifiedDocumentContextParameter = new DocumentContextParameterType() { ID = new IDType() { Value = sReferenceText } };
            }
        }

        /// <summary>
        /// Creates the exchanged document with number, type code, issue date and header and footer
        /// notes. The type code comes from the order type's DocumentCodeContentType column. When
        /// that is 0 or not an enum member, it is chosen from the Fincancials flag and the order
        /// type, with Item380 for anything unmatched.
        /// </summary>
        private void mAddHeaderExchangedDocument(ClientInfo oClientInfo, DynamicObject oMember)
        {
            DateTime dtOrderDate = oMember.get_dtProp("OrderDate", new DateTime(0));
            if (dtOrderDate == DateTime.MinValue)
            {
                dtOrderDate = oMember.get_dtProp("BookingDate", new DateTime(0));
            }

            int wfDocumentCode = DataMethods.glGetDBValue(oClientInfo, "DocumentCodeContentType", "tdSalesOrderTypes", "OrderType=" + oMember.get_lProp("OrderType", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            DocumentCodeContentType wfType;
            if (wfDocumentCode == 0 || !Enum.TryParse<DocumentCodeContentType>("Item" + wfDocumentCode.ToString(), out wfType))
            {
                // Fincancials takes precedence over all order-type checks.
                if (oMember.get_lProp("Fincancials", 0) > 0)
                {
                    wfType = DocumentCodeContentType.Item384;
                }
                else
                {
                    if (oMember.get_lProp("OrderType", 0) == (int)Sales.Blanket.BlanketOrderType.Advance_Payment)
                    {
                        wfType = DocumentCodeContentType.Item386;
                    }
                    else if (oMember.get_lProp("OrderType", 0) == (int)Sales.Blanket.BlanketOrderType.Advance_Invoice)
                    {
                        wfType = DocumentCodeContentType.Item325;
                    }
                    else if (oMember.get_lProp("OrderType", 0) == (int)Sales.Orders.SalesOrderType.SalesInvoice)
                    {
                        wfType = DocumentCodeContentType.Item381;
                    }
                    else if (oMember.get_lProp("OrderType", 0) == (int)Sales.Blanket.BlanketOrderType.Final_Payment)
                    {
                        wfType = DocumentCodeContentType.Item877;
                    }
                    else
                    {
                        wfType = DocumentCodeContentType.Item380;
                    }
                }
            }

            this.CrossIndustryDocumentType.ExchangedDocument = new ExchangedDocumentType()
            {
                ID = new IDType() { Value = oMember.get_sProp("OrderNumber", "") },
                TypeCode = new DocumentCodeType() { Value = wfType },
                LanguageID = null,
                IssueDateTime = new DateTimeType()
                {
                    Item = new DateTimeTypeDateTimeString()
                    {
                        Value = dtOrderDate.ToString("yyyyMMdd", ZUGFeRDHelper.oCulture), format = "102"
                    }
                }
            };

            // Header text becomes note 0 and footer text is appended, so with both there are two
            // notes in that order; with neither, IncludedNote stays null.
            NoteType[] oDocumentNotes = null;
            if (oMember.get_sProp("HeaderText", "").bIsNotNullOrEmpty())
            {
                if (oDocumentNotes == null) oDocumentNotes = new NoteType[1];
                oDocumentNotes[0] = new NoteType() { Content = new TextType() { Value = oMember.get_sProp("HeaderText", "") } };
            }

            if (oMember.get_sProp("FooterText", "").bIsNotNullOrEmpty())
            {
                if (oDocumentNotes == null)
                {
                    oDocumentNotes = new NoteType[1];
                }
                else
                {
                    Array.Resize<NoteType>(ref oDocumentNotes, oDocumentNotes.Length + 1);
                }
                oDocumentNotes[oDocumentNotes.GetUpperBound(0)] = new NoteType() { Content = new TextType() { Value = oMember.get_sProp("FooterText", "") } };
            }
            this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote = oDocumentNotes;
        }

        /// <summary>
        /// Creates a new transaction with a header delivery, replacing anything written to the
        /// transaction before. The ship-to party uses the SA-prefixed names and address, or the
        /// main names and unprefixed address when the SA names give nothing; with neither, no
        /// ship-to party is written. A delivery date after MinValue becomes the actual delivery
        /// event.
        /// </summary>
        private void mAddApplicableSupplyChainTradeDelivery(ClientInfo oClientInfo, DynamicObject oMember)
        {
            this.CrossIndustryDocumentType.SupplyChainTradeTransaction = new SupplyChainTradeTransactionType()
            {
                ApplicableHeaderTradeDelivery = new HeaderTradeDeliveryType()
            };
            HeaderTradeDeliveryType oDelivery = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeDelivery;

            string name = ZUGFeRDHelper.sGetName(oMember.get_sProp("SAName1", ""), oMember.get_sProp("SAName2", ""));

            if (!string.IsNullOrEmpty(name))
            {
                oDelivery.ShipToTradeParty = new TradePartyType() { Name = new TextType() { Value = name } };
                mSetPostalTradeAddress(oClientInfo, oDelivery.ShipToTradeParty, oMember, "SA");
            }
            else
            {
                name = ZUGFeRDHelper.sGetName(oMember.get_sProp("Name1", ""), oMember.get_sProp("Name2", ""));
                if (!string.IsNullOrEmpty(name))
                {
                    oDelivery.ShipToTradeParty = new TradePartyType() { Name = new TextType() { Value = name } };
                    mSetPostalTradeAddress(oClientInfo, oDelivery.ShipToTradeParty, oMember, string.Empty);
                }
            }

            DateTime dtDeliveryDate = oMember.get_dtProp("DeliveryDate", new DateTime(0));
            if (dtDeliveryDate > DateTime.MinValue)
            {
                DateTimeTypeDateTimeString supplyChainEvent = new DateTimeTypeDateTimeString();
                supplyChainEvent.SetDate(dtDeliveryDate);

                DateTimeType deliveryDate = new DateTimeType()
                {
                    Item = supplyChainEvent
                };

                oDelivery.ActualDeliverySupplyChainEvent = new SupplyChainEventType()
                {
                    OccurrenceDateTime = deliveryDate
                };
            }
        }

        /// <summary>
        /// Fills a party from prefixed order fields. PA takes the customer number of the InvoiceTo
        /// customer, SA writes no ID, and any other prefix uses the order's CustomerNumber. The
        /// name is the prefixed Name1, only the unprefixed main party gets a contact from
        /// ContactID, and mSetPostalTradeAddress sets the address last.
        /// </summary>
        private void mSetTradePartyAddress(ClientInfo oClientInfo, TradePartyType oTradeParty, DynamicObject oMember, string sPrefix)
        {
            // Normalized so that null behaves exactly like the main-party prefix.
            if (sPrefix is null)
            {
                sPrefix = string.Empty;
            }

            //oTradeParty.ID
            string sIDString = null;
            switch (sPrefix)
            {
                case "PA":
                    {
                        int lInvoiceTo = oMember.get_lProp("InvoiceTo", 0);
                        if (lInvoiceTo != 0)
                        {
                            sIDString = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        }
                        break;
                    }
                case "SA":
                    break;
                default:
                    sIDString = oMember.get_sProp("CustomerNumber", "");
                    break;
            }
            if (!string.IsNullOrEmpty(sIDString))
            {
                oTradeParty.ID = new IDType[1];
                oTradeParty.ID[0] = new IDType() { Value = sIDString };
            }

            //oTradeParty.Name
            string sTradeParty = oMember.get_sProp(sPrefix + "Name1", "");
            if (!string.IsNullOrEmpty(sTradeParty))
            {
                oTradeParty.Name = new TextType() { Value = sTradeParty };
            }

            if (string.IsNullOrEmpty(sPrefix))
            {
                int lContactID = oMember.get_lProp("ContactID", 0);
                if (lContactID != 0)
                {
                    ZUGFeRDHelper.TradeContact oTradeContact = new ZUGFeRDHelper.TradeContact(oClientInfo, lContactID);
                    // A contact is attached only when it has a name.
                    if (oTradeContact.ContactName.bIsNotNullOrEmpty())
                    {
                        oTradeParty.DefinedTradeContact = mGetTradeContact(oTradeContact.ContactName, oTradeContact.Department, oTradeContact.EMail, oTradeContact.PhoneNr, oTradeContact.FaxNr);
                    }
                }
            }

            mSetPostalTradeAddress(oClientInfo, oTradeParty, oMember, sPrefix);
        }

        /// <summary>
        /// Reads City, Country, Street, Street2 and PostalCode with the given prefix (SA gives
        /// SACity, for instance). It assigns a new address object every time, replacing any
        /// existing one even when all fields are empty. Each element is written only when
        /// non-empty.
        /// </summary>
        private void mSetPostalTradeAddress(ClientInfo oClientInfo, TradePartyType oTradeParty, DynamicObject oMember, string sPrefix)
        {
            string CityName = oMember.get_sProp(sPrefix + "City", "");
            string CountryID = oMember.get_sProp(sPrefix + "Country", "");
            string LineOne = oMember.get_sProp(sPrefix + "Street", "");
            string LineTwo = oMember.get_sProp(sPrefix + "Street2", "");
            string PostcodeCode = oMember.get_sProp(sPrefix + "PostalCode", "");

            oTradeParty.PostalTradeAddress = new TradeAddressType();
            if (!string.IsNullOrEmpty(CityName))
            {
                oTradeParty.PostalTradeAddress.CityName = new TextType() { Value = CityName };
            }

            if (!string.IsNullOrEmpty(CountryID))
            {
                // The country is first parsed as an enum member after upper-casing. If that fails,
                // it is treated as an internal CountryID and its CountryISO2 is looked up and
                // parsed. An unresolved country leaves CountryID unset.
                if (Enum.TryParse<CountryIDContentType>(CountryID.ToUpper(), out CountryIDContentType country))
                {
                    oTradeParty.PostalTradeAddress.CountryID = new CountryIDType()
                    { Value = country };
                }
                else
                {
                    string sISOCountry = DataMethods.gsGetDBValue(oClientInfo, "CountryISO2", "tdCountries", "CountryID=" + CountryID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(sISOCountry) && Enum.TryParse<CountryIDContentType>(sISOCountry.ToUpper(), out country))
                    {
                        oTradeParty.PostalTradeAddress.CountryID = new CountryIDType()
                        { Value = country };
                    }
                }
            }

            if (!string.IsNullOrEmpty(LineOne))
            {
                oTradeParty.PostalTradeAddress.LineOne = new TextType() { Value = LineOne };
            }

            if (!string.IsNullOrEmpty(LineTwo))
            {
                oTradeParty.PostalTradeAddress.LineTwo = new TextType() { Value = LineTwo };
            }

            if (!string.IsNullOrEmpty(PostcodeCode))
            {
                oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType() { Value = PostcodeCode };
            }
        }

        /// <summary>
        /// Returns null when all inputs are empty. A person name takes precedence over the
        /// department, so the department is written only when there is no person name. Email and
        /// phone are added when present.
        /// </summary>
        private TradeContactType mGetTradeContact(string sContactName, string sDepartmentName, string sEMail, string sPhoneNr, string sFaxNr)
        {
            if (!string.IsNullOrEmpty(sContactName) || !string.IsNullOrEmpty(sDepartmentName) || !string.IsNullOrEmpty(sEMail) || !string.IsNullOrEmpty(sPhoneNr) || !string.IsNullOrEmpty(sFaxNr))
            {
                TradeContactType definedTradeContact = new TradeContactType();
                if (string.IsNullOrEmpty(sContactName))
                {
                    if (!string.IsNullOrEmpty(sDepartmentName))
                    {
                        definedTradeContact.DepartmentName = new TextType() { Value = sDepartmentName };
                    }
                }
                else
                {
                    definedTradeContact.PersonName = new TextType() { Value = sContactName };
                }

                if (!string.IsNullOrEmpty(sEMail))
                {
                    definedTradeContact.EmailURIUniversalCommunication = new UniversalCommunicationType()
                    {
                        URIID = new IDType() { Value = sEMail }
                    };
                }

                if (!string.IsNullOrEmpty(sPhoneNr))
                {
                    definedTradeContact.TelephoneUniversalCommunication = new UniversalCommunicationType()
                    {
                        CompleteNumber = new TextType() { Value = sPhoneNr }
                    };
                }
                return definedTradeContact;
            }
            else return null;
        }

        /// <summary>
        /// Fills the seller party from general properties. Each field uses the division's value
        /// first and falls back to division 0. Tax and VAT numbers come from the division row with
        /// the same fallback, while the DUNS number and legal information come only from the main
        /// settings. Contact, address and tax registrations are added when data exists.
        /// </summary>
        private void mSetTradePartyFromGeneralProperties(ClientInfo oClientInfo, TradePartyType oTradeParty, int lDivisionNr)
        {
            DynamicObject combinedGeneralProperties = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, lDivisionNr);
            // Division 0 properties serve as the fallback for every field read below.
            DynamicObject oMainGP = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, 0);

            string sTaxNumber = DataMethods.gsGetDBValue(oClientInfo, "TaxNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (string.IsNullOrEmpty(sTaxNumber))
            {
                sTaxNumber = oMainGP.get_sProp("TaxNumber", "");
            }

            string sUStIDNr = DataMethods.gsGetDBValue(oClientInfo, "EUVATNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (string.IsNullOrEmpty(sUStIDNr))
            {
                sUStIDNr = oMainGP.get_sProp("EUVATNumber", "");
            }

            string sStreet = combinedGeneralProperties.get_sProp("Street", "");
            if (string.IsNullOrEmpty(sStreet))
            {
                sStreet = oMainGP.get_sProp("Street", "");
            }

            string City = combinedGeneralProperties.get_sProp("City", "");
            if (string.IsNullOrEmpty(City))
            {
                City = oMainGP.get_sProp("City", "");
            }

            string PostalCode = combinedGeneralProperties.get_sProp("PostalCode", "");
            if (string.IsNullOrEmpty(PostalCode))
            {
                PostalCode = oMainGP.get_sProp("PostalCode", "");
            }

            // The DUNS number is read from the main properties only. When present it becomes the
            // GlobalID, which mAddSupplyChainTradeAgreementType tests before adding an ID.
            string DUNSNumber = oMainGP.get_sProp("DUNSNumber", "");

            if (!string.IsNullOrEmpty(DUNSNumber))
            {
                oTradeParty.GlobalID = new IDType[1];
                oTradeParty.GlobalID[0] = new IDType() { Value = DUNSNumber, schemeID = "0060" };
            }

            string DatabaseDesc = combinedGeneralProperties.get_sProp("DatabaseDesc", "");
            if (string.IsNullOrEmpty(DatabaseDesc))
            {
                DatabaseDesc = oMainGP.get_sProp("DatabaseDesc", "");
            }

            if (!string.IsNullOrEmpty(DatabaseDesc))
            {
                oTradeParty.Name = new TextType() { Value = DatabaseDesc };
            }

            string AdditionalLegalInformation = dorrador.Sys.Main.GeneralProperties.gsGetGeneralProperty(oClientInfo, "SellerAdditionalLegalInformation");
            if (!string.IsNullOrEmpty(AdditionalLegalInformation))
            {
                oTradeParty.Description = new TextType() { Value = AdditionalLegalInformation };
            }

            string sEMail = combinedGeneralProperties.get_sProp("EMail", "");
            if (string.IsNullOrEmpty(sEMail))
            {
                sEMail = oMainGP.get_sProp("EMail", "");
            }

            string sPhoneNr = combinedGeneralProperties.get_sProp("PhoneNr", "");
            if (string.IsNullOrEmpty(sPhoneNr))
            {
                sPhoneNr = oMainGP.get_sProp("PhoneNr", "");
            }

            string sFaxNr = combinedGeneralProperties.get_sProp("FaxNr", "");
            if (string.IsNullOrEmpty(sFaxNr))
            {
                sFaxNr = oMainGP.get_sProp("FaxNr", "");
            }

            string CountryID = combinedGeneralProperties.get_sProp("Country", "");
            if (string.IsNullOrEmpty(CountryID))
            {
                CountryID = oMainGP.get_sProp("Country", "");
            }

            // No person name is passed, so the department name (the database description) is
            // written together with email and phone.
            oTradeParty.DefinedTradeContact = mGetTradeContact(string.Empty, DatabaseDesc, sEMail, sPhoneNr, sFaxNr);

            // The address is created only when at least one of city, country, street or postal
            // code is known.
            if (City.bIsNotNullOrEmpty() || CountryID.bIsNotNullOrEmpty() || sStreet.bIsNotNullOrEmpty() || PostalCode.bIsNotNullOrEmpty())
            {
                oTradeParty.PostalTradeAddress = new TradeAddressType();

                if (City.bIsNotNullOrEmpty()) oTradeParty.PostalTradeAddress.CityName = new TextType() { Value = City };

                if (CountryID.bIsNotNullOrEmpty())
                {
                    if (Enum.TryParse<CountryIDContentType>(CountryID.ToUpper(), out CountryIDContentType country))
                    {
                        oTradeParty.PostalTradeAddress.CountryID = new CountryIDType()
                        { Value = country };
                    }
                    else
                    {
                        string sISOCountry = DataMethods.gsGetDBValue(oClientInfo, "CountryISO2", "tdCountries", "CountryID=" + CountryID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!string.IsNullOrEmpty(sISOCountry) && Enum.TryParse<CountryIDContentType>(sISOCountry.ToUpper(), out country))
                        {
                            oTradeParty.PostalTradeAddress.CountryID = new CountryIDType()
                            { Value = country };
                        }
                    }
                }


                if (sStreet.bIsNotNullOrEmpty()) oTradeParty.PostalTradeAddress.LineOne = new TextType() { Value = sStreet };
                if (PostalCode.bIsNotNullOrEmpty()) oTradeParty.PostalTradeAddress.PostcodeCode = new CodeType() { Value = PostalCode };
            }

            // VAT ID first and tax number second; each is appended only if
            // mAddSpecifiedTaxRegistration accepts it.
            mAddSpecifiedTaxRegistration(oTradeParty, sUStIDNr, ZUGFeRDEnums.wfTaxCodes.VA);
            mAddSpecifiedTaxRegistration(oTradeParty, sTaxNumber, ZUGFeRDEnums.wfTaxCodes.FC);
        }


        /// <summary>
        /// Appends a tax registration with the code name as scheme ID. Numbers of two characters or
        /// fewer are ignored, and VA numbers must also start with two letters while FC numbers need
        /// not. Example: DE123 is accepted for VA, while 12345 is accepted only for FC.
        /// </summary>
        private void mAddSpecifiedTaxRegistration(TradePartyType oTradeParty, string sTaxNumber, ZUGFeRDEnums.wfTaxCodes wfTaxCode)
        {
            if (!string.IsNullOrEmpty(sTaxNumber) && sTaxNumber.Length > 2 && (wfTaxCode == ZUGFeRDEnums.wfTaxCodes.FC || (wfTaxCode == ZUGFeRDEnums.wfTaxCodes.VA && Char.IsLetter(sTaxNumber[0]) && Char.IsLetter(sTaxNumber[1]))))
            {
                // Appending keeps registrations added by earlier calls on the same party.
                TaxRegistrationType[] taxArray = oTradeParty.SpecifiedTaxRegistration;
                if (taxArray == null)
                {
                    taxArray = new TaxRegistrationType[1];
                }
                else
                {
                    Array.Resize<TaxRegistrationType>(ref taxArray, taxArray.Length + 1);
                }
                taxArray[taxArray.GetUpperBound(0)] = new TaxRegistrationType() { ID = new IDType() { Value = sTaxNumber, schemeID = wfTaxCode.ToString() } };
                oTradeParty.SpecifiedTaxRegistration = taxArray;
            }
        }

        /// <summary>
        /// Builds the seller and buyer parties and assigns them as the header agreement. The seller
        /// comes from the general properties. The buyer comes from the invoice-to customer or PA
        /// fields when either is set, otherwise from the order's customer and main fields. Each
        /// party gets an electronic address, the contact email with scheme EM when one exists,
        /// otherwise a fallback. The buyer's VAT number is added last.
        /// </summary>
        private void mAddSupplyChainTradeAgreementType(ClientInfo oClientInfo, DynamicObject oMember)
        {
            HeaderTradeAgreementType oAgr = new HeaderTradeAgreementType()
            {
                SellerTradeParty = new TradePartyType(),
                BuyerTradeParty = new TradePartyType()
            };

            TradePartyType oSellerTradeParty = oAgr.SellerTradeParty;

            int lDivisionNr = oMember.get_lProp("DivisionNr", 0);
            int lCustomerID = oMember.get_lProp("CustomerID", 0);

            mSetTradePartyFromGeneralProperties(oClientInfo, oSellerTradeParty, lDivisionNr);

            // Without a DUNS GlobalID, the seller gets as ID the ReferenceNumber stored on the
            // order's customer record.
            if (oSellerTradeParty.GlobalID == null)
            {
                string sID = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!string.IsNullOrEmpty(sID))
                {
                    oSellerTradeParty.ID = new IDType[1];
                    oSellerTradeParty.ID[0] = new IDType() { Value = sID };
                }
            }

            if(oSellerTradeParty.DefinedTradeContact != null && oSellerTradeParty.DefinedTradeContact.EmailURIUniversalCommunication != null)
            {
                oSellerTradeParty.URIUniversalCommunication = new UniversalCommunicationType()
                {
                    URIID = new IDType() { schemeID = "EM", Value = oSellerTradeParty.DefinedTradeContact.EmailURIUniversalCommunication.URIID.Value }
                };
            }
            else
            {
                // Without a contact email, the seller's URI is the buyer reference from the same
                // helper that mAddReferencedDocuments uses for BuyerReference.
                oSellerTradeParty.URIUniversalCommunication = new UniversalCommunicationType()
                {
                    URIID = new IDType() { schemeID = "0204", Value = ZUGFeRDMethods.gsGetBuyerReference(oClientInfo, oMember) }
                };
            }

            TradePartyType oBuyerTradeParty = oAgr.BuyerTradeParty;

            int lInvoiceTo = oMember.get_lProp("InvoiceTo", 0);
            string sPAName = ZUGFeRDHelper.sGetName(oMember.get_sProp("PAName1", ""), oMember.get_sProp("PAName2", ""));
            // The invoice-to branch applies when an InvoiceTo customer exists or PA names are
            // filled. Its DUNS and customer number lookups use the InvoiceTo value.
            if (lInvoiceTo != 0 || !string.IsNullOrEmpty(sPAName))
            {
                // A DUNS number gives a GlobalID; otherwise the customer number becomes the ID.
                string sDUNS = DataMethods.gsGetDBValue(oClientInfo, "a.DUNSNumber", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID", "c.CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (string.IsNullOrEmpty(sDUNS))
                {
                    string sCustomerNr = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(sCustomerNr))
                    {
                        oBuyerTradeParty.ID = new IDType[1];
                        oBuyerTradeParty.ID[0] = new IDType() { Value = sCustomerNr };
                    }
                }
                else
                {
                    oBuyerTradeParty.GlobalID = new IDType[1];
                    oBuyerTradeParty.GlobalID[0] = new IDType() { Value = sDUNS, schemeID = "0060" };
                }

                if (!string.IsNullOrEmpty(sPAName))
                {
                    oBuyerTradeParty.Name = new TextType() { Value = sPAName };
                    mSetPostalTradeAddress(oClientInfo, oBuyerTradeParty, oMember, "PA");
                }
            }
            else
            {
                string sDUNS = DataMethods.gsGetDBValue(oClientInfo, "a.DUNSNumber", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID", "c.CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (string.IsNullOrEmpty(sDUNS))
                {
                    string sCustomerNr = oMember.get_sProp("CustomerNumber", "");
                    if (!string.IsNullOrEmpty(sCustomerNr))
                    {
                        oBuyerTradeParty.ID = new IDType[1];
                        oBuyerTradeParty.ID[0] = new IDType() { Value = sCustomerNr };
                    }
                }
                else
                {
                    oBuyerTradeParty.GlobalID = new IDType[1];
                    oBuyerTradeParty.GlobalID[0] = new IDType() { Value = sDUNS, schemeID = "0060" };
                }
                // Name and address come from the main fields; both are skipped when the combined
                // name is empty.
                sPAName = ZUGFeRDHelper.sGetName(oMember.get_sProp("Name1", ""), oMember.get_sProp("Name2", ""));
                if (!string.IsNullOrEmpty(sPAName))
                {
                    mSetPostalTradeAddress(oClientInfo, oBuyerTradeParty, oMember, string.Empty);
                    oBuyerTradeParty.Name = new TextType() { Value = sPAName };
                }
            }

            // A contact with a name becomes the buyer contact, and its email then drives the URI
            // below.
            int lContactID = oMember.get_lProp("ContactID", 0);
            if (lContactID != 0)
            {
                ZUGFeRDHelper.TradeContact oTradeContact = new ZUGFeRDHelper.TradeContact(oClientInfo, lContactID);
                if (oTradeContact.ContactName.bIsNotNullOrEmpty())
                {
                    oBuyerTradeParty.DefinedTradeContact = mGetTradeContact(oTradeContact.ContactName, oTradeContact.Department, oTradeContact.EMail, oTradeContact.PhoneNr, oTradeContact.FaxNr);
                }
            }

            if (oBuyerTradeParty.DefinedTradeContact != null && oBuyerTradeParty.DefinedTradeContact.EmailURIUniversalCommunication != null)
            {
                oBuyerTradeParty.URIUniversalCommunication = new UniversalCommunicationType()
                {
                    URIID = new IDType() { schemeID = "EM", Value = oBuyerTradeParty.DefinedTradeContact.EmailURIUniversalCommunication.URIID.Value }
                };
            }
            else
            {
                // Fallback email from the ordering customer's address (CustomerID, not InvoiceTo).
                // No URI is written when that is empty too.
                string sEMail = DataMethods.gsGetDBValue(oClientInfo, "a.EMail", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID", "c.CustomerID=" + lCustomerID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!string.IsNullOrEmpty(sEMail))
                {
                    oBuyerTradeParty.URIUniversalCommunication = new UniversalCommunicationType()
                    { URIID = new IDType() { schemeID = "EM", Value = sEMail } };
                }
            }

            mAddSpecifiedTaxRegistration(oBuyerTradeParty, oMember.get_sProp("VATNumber", ""), ZUGFeRDEnums.wfTaxCodes.VA);

            this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement = oAgr;
        }

        /// <summary>
        /// Adds references once settlement and agreement exist: the buyer order
        /// (ReferenceOrderNumber or ReferenceText), the buyer reference, and the contract number
        /// from contract results. References from related orders follow. The first sales order and
        /// first contract among them fill the buyer order and contract slots only if still empty.
        /// For Fincancials orders, the related order equal to ReferenceOrderID becomes the invoice
        /// reference.
        /// </summary>
        private void mAddReferencedDocuments(ClientInfo oClientInfo, DynamicObject oMember)
        {
            HeaderTradeAgreementType oAgr = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement;

            // ReferenceOrderNumber wins; ReferenceText is used only when it is blank.
            string sReferenceOrderNumber = oMember.get_sProp("ReferenceOrderNumber", "");
            if (string.IsNullOrWhiteSpace(sReferenceOrderNumber))
            {
                sReferenceOrderNumber = oMember.get_sProp("ReferenceText", "");
            }

            if (!string.IsNullOrWhiteSpace(sReferenceOrderNumber))
            {
                oAgr.BuyerOrderReferencedDocument = new ReferencedDocumentType()
                {
                    IssuerAssignedID = new IDType() { Value = sReferenceOrderNumber }
                };
            }

            string buyerReference = ZUGFeRDMethods.gsGetBuyerReference(oClientInfo, oMember);
            if (!string.IsNullOrWhiteSpace(buyerReference))
            {
                oAgr.BuyerReference = new TextType() { Value = buyerReference };
            }


            bool bIsFincancials = oMember.get_lProp("Fincancials", 0) > 0;

            int lOrderID = oMember.get_lProp("OrderID", 0);

            //Get Contractdocument
            string sContractReferenceOrderNumber = DataMethods.gsGetDBValue(oClientInfo,
                                                                      "c.ContractNumber",
                                                                      "tdSalesOrderContractResults r inner join tdSalesOrderContracts c ON r.ContractID=c.ContractID",
                                                                       "r.OrderID=" + lOrderID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (sContractReferenceOrderNumber.bIsNotNullOrEmpty())
            {
                oAgr.ContractReferencedDocument = new ReferencedDocumentType
                {
                    IssuerAssignedID = new IDType() { Value = sContractReferenceOrderNumber }
                };
            }

            // Collects the order IDs referenced by this order's positions. The header
            // ReferenceOrderID is added, and the order itself is removed so it never references
            // itself.
            HashSet<int> oAllReferenceOrderIDs = new HashSet<int>();
            Sales.Orders.SalesOrderTools.GetReferenceOrdersFromAllPos(oClientInfo, lOrderID, oAllReferenceOrderIDs);

            int lReferenceOrderID = oMember.get_lProp("ReferenceOrderID", 0);
            if (lReferenceOrderID>0 && !oAllReferenceOrderIDs.Contains(lReferenceOrderID))
            {
                oAllReferenceOrderIDs.Add(lReferenceOrderID);
            }

            if (oAllReferenceOrderIDs.Count > 0)
            {
                if (oAllReferenceOrderIDs.Contains(lOrderID))
                {
                    oAllReferenceOrderIDs.Remove(lOrderID);
                }

                if (oAllReferenceOrderIDs.Count > 0)
                {
                    string sClause = "OrderID IN (";
                    sClause += String.Join(",",oAllReferenceOrderIDs);
                    sClause += ")";
                    Recordset rsReferrencedOrder = DataMethods.grsGetDBRecordset(oClientInfo,
                                                                          "OrderNumber,OrderType,OrderID",
                                                                          "tdSalesOrders",
                                                                          sClause, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);


                    // Starts from any existing invoice reference so one set earlier is not
                    // overwritten. Non-Fincancials orders never get one here.
                    ReferencedDocumentType referencedInvoiceDocument = null;
                    if (bIsFincancials)
                    {
                        referencedInvoiceDocument = CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceReferencedDocument;
                    }

                    // Because slots fill only while empty, the first row of each type in recordset
                    // order wins.
                    while (!rsReferrencedOrder.EOF)
                    {
                        string sReferencedOrderNumber = rsReferrencedOrder.get_Item("OrderNumber").sValue;
                        if (sReferencedOrderNumber.bIsNotNullOrEmpty())
                        {
                            int lType = rsReferrencedOrder.get_Item("OrderType").lValue;

                            switch (lType)
                            {
                                case (int)ZUGFeRDEnums.wfSalesOrderType.Sales_Order:
                                    if (oAgr.BuyerOrderReferencedDocument == null)
                                    {
                                        oAgr.BuyerOrderReferencedDocument = new ReferencedDocumentType()
                                        {
                                            IssuerAssignedID = new IDType() { Value = sReferencedOrderNumber }
                                        };
                                    }
                                    break;

                                case (int)ZUGFeRDEnums.wfSalesOrderType.Contract:
                                    if (oAgr.ContractReferencedDocument == null)
                                    {
                                        oAgr.ContractReferencedDocument = new ReferencedDocumentType
                                        {
                                            IssuerAssignedID = new IDType() { Value = sReferencedOrderNumber }
                                        };
                                    }
                                    break;

                                default:
                                    if (bIsFincancials && referencedInvoiceDocument == null)
                                    {
                                        // Only the header ReferenceOrderID qualifies as the
                                        // invoice reference. Other related orders of other types
                                        // are ignored.
                                        if (rsReferrencedOrder.get_Item("OrderID").lValue == lReferenceOrderID)
                                        {
                                            referencedInvoiceDocument = new ReferencedDocumentType
                                            {
                                                IssuerAssignedID = new IDType() { Value = sReferencedOrderNumber }
                                            };
                                            CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.InvoiceReferencedDocument = referencedInvoiceDocument;
                                        }
                                    }
                                    break;
                            }
                        }
                        rsReferrencedOrder.MoveNext();
                    }
                }
            }
        }

        /// <summary>
        /// Reader settings shared by all deserializing constructors: DTDs are ignored and no
        /// XmlResolver is set, so no external resources are resolved while reading.
        /// </summary>
        private static System.Xml.XmlReaderSettings mGetXmlReaderSettings()
        {
            return new System.Xml.XmlReaderSettings()
            {
                DtdProcessing = System.Xml.DtdProcessing.Ignore,
                XmlResolver = null
            };
        }

        /// <summary>
        /// Reads a document from a file. The deserializing constructors do not chain to the
        /// parameterless one. mDocument is whatever the serializer returns, and the as cast gives
        /// null if the root is not the invoice type.
        /// </summary>
        public Document(string sFileName)
        {
            using (System.IO.TextReader textReader = new System.IO.StreamReader(sFileName))
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(textReader, mGetXmlReaderSettings()))
            {
                mDocument = mSerializer.Deserialize(xmlReader) as CrossIndustryInvoiceType;
            }
        }

        public Document(System.IO.MemoryStream ms)
        {
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(ms, mGetXmlReaderSettings()))
            {
                mDocument = mSerializer.Deserialize(xmlReader) as CrossIndustryInvoiceType;
            }
        }

        /// <summary>
        /// A null encoding defaults to UTF-8, and the string is encoded to bytes before parsing.
        /// </summary>
        public Document(string sContent, System.Text.Encoding textEncoding)
        {
            if (textEncoding == null)
            {
                textEncoding = System.Text.Encoding.UTF8;
            }
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(textEncoding.GetBytes(sContent)))
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(ms, mGetXmlReaderSettings()))
            {
                mDocument = mSerializer.Deserialize(xmlReader) as CrossIndustryInvoiceType;
            }
        }

        /// <summary>
        /// Parses a byte array through a memory stream, with the same settings and cast as the
        /// other readers.
        /// </summary>
        public Document(byte[] asContent)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(asContent))
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(ms, mGetXmlReaderSettings()))
            {
                mDocument = mSerializer.Deserialize(xmlReader) as CrossIndustryInvoiceType;
            }
        }

        /// <summary>
        /// Serializes with the shared prefix map, replacing the file's content. It returns true
        /// whenever no exception is thrown.
        /// </summary>
        public bool bWrite(string sFileName)
        {
            using (System.IO.TextWriter textWriter = new System.IO.StreamWriter(sFileName))
            {
                this.mSerializer.Serialize(textWriter, this.mDocument, XmlSerializerNamespaces);
            }
            return true;
        }

        /// <summary>
        /// Serializes to an indented UTF-8 string without a byte order mark. The memory stream's
        /// bytes are read while the writer is still open.
        /// </summary>
        public string sGetContent()
        {
            System.Text.UTF8Encoding utf8Encoding = new System.Text.UTF8Encoding(false);

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (var textWriter = new System.Xml.XmlTextWriter(ms, utf8Encoding))
                {
                    textWriter.Formatting = System.Xml.Formatting.Indented;
                    this.mSerializer.Serialize(textWriter, this.mDocument, XmlSerializerNamespaces);

                    return utf8Encoding.GetString(((System.IO.MemoryStream)textWriter.BaseStream).ToArray());
                }
            }
        }

        /// <summary>
        /// Collects the non-empty seller IDs once; later calls return the cached list.
        /// </summary>
        public List<string> GetSellerTradePartyIds()
        {
            if (mSupplierIds == null)
            {
                mSupplierIds = new List<string>();

                if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.ID != null)
                {
                    foreach (IDType id in mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.ID)
                    {
                        if (!string.IsNullOrEmpty(id.Value))
                        {
                            mSupplierIds.Add(id.Value);
                        }
                    }
                }
            }
            return mSupplierIds;
        }

        /// <summary>
        /// Same caching for buyer IDs. lGetCustomerId and lGetSupplierId both use this list.
        /// </summary>
        public List<string> GetBuyerTradePartyIds()
        {
            if (mCustomerIds == null)
            {
                mCustomerIds = new List<string>();

                if (mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty != null && mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.ID != null)
                {
                    foreach (IDType id in mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.ID)
                    {
                        if (!string.IsNullOrEmpty(id.Value))
                        {
                            mCustomerIds.Add(id.Value);
                        }
                    }
                }
            }
            return mCustomerIds;
        }

        /// <summary>
        /// Holds at most one entry, the seller name. The party and its Name element must exist.
        /// </summary>
        public List<string> GetSellerTradePartyNames()
        {
            if (mSupplierNames == null)
            {
                mSupplierNames = new List<string>();
                if (!string.IsNullOrEmpty(mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.Name.Value))
                {
                    mSupplierNames.Add(mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty.Name.Value);
                }
            }
            return mSupplierNames;
        }

        /// <summary>
        /// Holds at most one entry, the buyer name, with the same requirements.
        /// </summary>
        public List<string> GetBuyerTradePartyNames()
        {
            if (mCustomerNames == null)
            {
                mCustomerNames = new List<string>();
                if (!string.IsNullOrEmpty(mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.Name.Value))
                {
                    mCustomerNames.Add(mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty.Name.Value);
                }
            }
            return mCustomerNames;
        }

        internal TradePartyType GetSellerTradeParty()
        {
            return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.SellerTradeParty;
        }

        internal TradePartyType GetBuyerTradeParty()
        {
            return mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.BuyerTradeParty;
        }

        /// <summary>
        /// Resolves the buyer to a customer in three stages and returns the first positive match:
        /// buyer IDs against CustomerNumber, then debtor IBANs through the bank data clause, then
        /// buyer names against address Name1. Otherwise it returns the last lookup's result, or 0
        /// when no stage had input.
        /// </summary>
        public int lGetCustomerId(ClientInfo oClientinfo)
        {
            string sTable = "tdCustomers";
            List<string> sNrList = this.GetBuyerTradePartyIds();
            int lCustomerID = 0;
            foreach (string customerNr in sNrList)
            {
                if (!string.IsNullOrWhiteSpace(customerNr))
                {
                    lCustomerID = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "CustomerNumber=" + customerNr.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lCustomerID > 0)
                    {
                        return lCustomerID;
                    }
                }
            }

            sTable = "tdBankData";
            TradeSettlementPaymentMeansType[] oMeanTypes = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
            if (oMeanTypes != null)
            {
                foreach (TradeSettlementPaymentMeansType oMean in oMeanTypes)
                {
                    // Payment means without a debtor IBAN are skipped.
                    if (oMean.PayerPartyDebtorFinancialAccount == null || oMean.PayerPartyDebtorFinancialAccount.IBANID == null)
                    {
                        continue;
                    }
                    string sIBAN = oMean.PayerPartyDebtorFinancialAccount.IBANID.Value;
                    lCustomerID = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, ZUGFeRDHelper.msGetScanBankDataClause(sIBAN), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lCustomerID > 0)
                    {
                        return lCustomerID;
                    }
                }
            }

            sTable = "tdAddresses a inner join tdCustomers c on a.AddressID=c.AddressID";
            List<string> sNameList = this.GetBuyerTradePartyNames();
            foreach (string customerName in sNameList)
            {
                if (!string.IsNullOrWhiteSpace(customerName))
                {
                    lCustomerID = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "Name1=" + customerName.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lCustomerID > 0)
                    {
                        return lCustomerID;
                    }
                }
            }

            return lCustomerID;
        }

        /// <summary>
        /// Resolves the seller to a supplier and returns the first positive ID. It tries, in order:
        /// tax registrations (VA against EUVATNumber, FC against TaxNumber), creditor IBANs of
        /// active suppliers, buyer IDs matching one supplier's ReferenceNumber, seller IDs matching
        /// one supplier by reference or number, seller names, seller IDs again without the
        /// uniqueness test, and finally an earlier import with the same invoice number.
        /// </summary>
        public int lGetSupplierId(ClientInfo oClientinfo)
        {
            int lSupplierID = 0;
            TradePartyType oSellerParty = this.GetSellerTradeParty();
            TaxRegistrationType[] taxRegistrations = oSellerParty.SpecifiedTaxRegistration;
            if (taxRegistrations != null)
            {
                foreach (TaxRegistrationType tax in taxRegistrations)
                {
                    IDType taxId = tax.ID;
                    if (taxId != null)
                    {
                        if (!string.IsNullOrEmpty(taxId.schemeID) && !string.IsNullOrEmpty(taxId.Value))
                        {
                            switch (taxId.schemeID)
                            {
                                case "VA":
                                    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers", "EUVATNumber=" + taxId.Value.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    break;

                                case "FC":
                                    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers", "TaxNumber=" + taxId.Value.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    break;
                            }
                            if (lSupplierID > 0)
                            {
                                return lSupplierID;
                            }
                        }
                    }
                }
            }

            TradeSettlementPaymentMeansType[] oMeanTypes = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
            if (oMeanTypes != null)
            {
                foreach (TradeSettlementPaymentMeansType oMean in oMeanTypes)
                {
                    if (oMean.PayeePartyCreditorFinancialAccount != null)
                    {
                        string sIBAN = string.Empty;
                        if (oMean.PayeePartyCreditorFinancialAccount.IBANID != null)
                        {
                            sIBAN = oMean.PayeePartyCreditorFinancialAccount.IBANID.Value;
                            lSupplierID = DataMethods.glGetDBValue(oClientinfo, "s.SupplierID", "tdBankDataS INNER JOIN tdSuppliers s ON s.SupplierID=tdBankDataS.SupplierID", ZUGFeRDHelper.msGetScanBankDataClause(sIBAN).gsClauseAnd("s.InActive=0"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            if (lSupplierID > 0)
                            {
                                return lSupplierID;
                            }
                        }
                    }
                }
            }

            var buyerIds = this.GetBuyerTradePartyIds();
            //try to find via reference number
            foreach (string id in buyerIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    FastRecordset frsSupplier = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", id.gs2Sql() + "=ReferenceNumber AND InActive=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Several matching suppliers count as no match; only a single row is accepted.
                    if (!frsSupplier.EOF && frsSupplier.RecordCount == 1)
                    {
                        lSupplierID = frsSupplier[0].lValue;
                        if (lSupplierID > 0) return lSupplierID;
                    }
                }
            }

            //try to find via supplier number
            List<string> oIDList = this.GetSellerTradePartyIds();
            foreach (string id in oIDList)
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    FastRecordset frsSupplier = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", id.gs2Sql() + " IN (ReferenceNumber,SupplierNumber) AND InActive=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!frsSupplier.EOF && frsSupplier.RecordCount == 1)
                    {
                        lSupplierID = frsSupplier[0].lValue;
                        if (lSupplierID > 0)
                        {
                            return lSupplierID;
                        }
                    }
                }
            }

            string sTable = "tdAddresses a inner join tdSuppliers s on a.AddressID=s.AddressID";
            List<string> oNameList = this.GetSellerTradePartyNames();
            foreach (string name in oNameList)
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // Matches the name against Name1, a space and Name2, or against Name1 alone
                    // (Name2 when Name1 is null).
                    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, "s.InActive=0 AND (coalesce(a.Name1 + ' ' + a.Name2,a.Name1,a.Name2)=" + name.gs2Sql() + " OR ISNULL(a.Name1,a.Name2)=" + name.gs2Sql() + ")", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lSupplierID > 0)
                    {
                        return lSupplierID;
                    }
                }
            }

            // Same seller IDs as above, but through the address join and without requiring a
            // unique row, so the lookup's first value is taken.
            foreach (string sId in oIDList)
            {
                if (!string.IsNullOrWhiteSpace(sId))
                {
                    lSupplierID = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, sId.gs2Sql() + " IN (ReferenceNumber,SupplierNumber) AND s.InActive=0", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lSupplierID > 0)
                    {
                        return lSupplierID;
                    }
                }
            }

            // Last resort: a previous import of this invoice number linked to a purchase order
            // supplies that order's supplier, or 0.
            lSupplierID = DataMethods.glGetDBValue(oClientinfo, "p.SupplierID",
                        "tdZUGFeRDImport i inner join tdPurchaseOrders p on p.OrderID=i.OrderID",
                        "i.ZugferdInvoiceNumber=" + this.GetInvoiceNumber().gs2Sql(255), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lSupplierID;
        }

        /// <summary>
        /// Requires the exchanged document and its ID to exist.
        /// </summary>
        public string GetInvoiceNumber()
        {
            return mDocument.ExchangedDocument.ID.Value;
        }

        /// <summary>
        /// Creates and saves a purchase order from the imported invoice. It copies header data,
        /// dates, payment conditions, currency, parties and the reference order. Each line item
        /// becomes a position, plus extra positions for its allowances and charges, and header
        /// charges become positions too. It then records tax warnings, raises the save event and
        /// saves. Returns the saved order ID.
        /// </summary>
        public int lCreateOrder(ClientInfo oClientInfo, int lSupplier, int lOrderType)
        {
            Purchase.Orders.PurchaseOrder oPurchaseOrder = null;

            oPurchaseOrder = Purchase.Orders.PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, lOrderType, "", lSupplier, false);

            // The purchase order type's Fincancials flag decides whether imported quantities are
            // negated.
            int lFinance = DataMethods.glGetDBValue(oClientInfo, "Fincancials", "tdPurchaseOrderTypes", "OrderType=" + lOrderType.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            bool bFinance = lFinance > 0;

            // Passed by reference to every mbCreateNewPosition call and stored as a client value
            // at the end.
            int lCreatePositionsError = 0;
            List<string> oCreatePositionsWarnings = new List<string>();


            if (this.mDocument.ExchangedDocument.ID != null)
            {
                oPurchaseOrder.oMember.set_Prop("ReferenceOrderNumber", this.mDocument.ExchangedDocument.ID.Value);
            }
            if (mDocument.ExchangedDocument.LanguageID != null && mDocument.ExchangedDocument.LanguageID.Length > 0)
            {
                oPurchaseOrder.oMember.set_Prop("Language", ZUGFeRDHelper.sConvertZUGFeRDLanguage(mDocument.ExchangedDocument.LanguageID[0].Value));
            }
            // Header notes of the invoice become the order header text.
            oPurchaseOrder.oMember.set_Prop("HeaderText", mDocument.ExchangedDocument.sGetIncludedNote());
            if (mDocument.ExchangedDocumentContext != null)
            {
                if(mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter!=null && mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.ID!=null)
                    oPurchaseOrder.oMember.set_Prop("ReferenceText", mDocument.ExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.ID.Value);
            }

            DateTime dtOrderDate = this.InvoiceDate;
            DateTime dtBookingDate = this.BuyerOrderDate;
            DateTime dtDeliveryDate = this.DeliveryDate;
            DateTime dtValutaDate = this.DueDate;

            // If BuyerOrderDate is missing, use OrderDate to
            if (dtBookingDate == DateTime.MinValue)
            {
                dtBookingDate = dtOrderDate;
            }
            // A missing due date also falls back to the invoice date.
            if (dtValutaDate == DateTime.MinValue)
            {
                dtValutaDate = dtOrderDate;
            }

            oPurchaseOrder.oMember.set_Prop("OrderDate", dtOrderDate);
            oPurchaseOrder.oMember.set_Prop("BookingDate", dtBookingDate);
            oPurchaseOrder.oMember.set_Prop("DeliveryDate", dtDeliveryDate);
            oPurchaseOrder.oMember.set_Prop("ValutaDate", dtValutaDate);

            // Setting 1 makes the client booking date the order date and moves the invoice date to
            // SupplierDate. Setting 2 makes the client booking date the order date and the invoice
            // date the booking date. Any other value keeps the dates set above.
            int lDateSource = dorrador.Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "ZUGFeRDOrderDateSource");

            switch (lDateSource)
            {
                case 1:
                    {
                        oPurchaseOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
                        oPurchaseOrder.oMember.set_Prop("SupplierDate", dtOrderDate);
                        break;
                    }
                case 2:
                    {
                        oPurchaseOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
                        oPurchaseOrder.oMember.set_Prop("BookingDate", dtOrderDate);
                        break;
                    }

                default:
                    break;
            }

            //Try to get value via OrderType/Exchanges
            string sXML = dorrador.Sys.Data.ClientValues.gsGetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", "");
            ZUGFeRDHelper.PaymentConditions oConditions = null;

            // Conditions stored by lGetTradePartyId are preferred. Only when none are stored are
            // they derived from the invoice, with the supplier's default condition.
            if (sXML.bIsNotNullOrEmpty())
            {
                oConditions = ZUGFeRDHelper.PaymentConditions.GetInstance(oClientInfo, sXML);
            }

            if (oConditions == null)
            {
                int lDefaultPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplier.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                //Try to get value via Invoice
                oConditions = this.GetPaymentConditions(oClientInfo, lDefaultPaymentCondition);
            }

            if (oConditions != null && oConditions.Conditions.Count > 0)
            {
                // Marks the first accepted condition: it clears the order's existing payments and
                // is stored with IsDefault -1.
                bool bAdded = true;
                // Each condition ID is used once; repeats in the list are skipped.
                HashSet<int> lPosOutlined = new HashSet<int>();
                foreach (ZUGFeRDHelper.PaymentCondition cond in oConditions.Conditions)
                {
                    if (cond.lConditionID != 0 && !lPosOutlined.Contains(cond.lConditionID))
                    {
                        lPosOutlined.Add(cond.lConditionID);
                        var oPayment = new Purchase.Orders.PurchaseOrderPayment();
                        if (oPayment.gbSetPaymentCondition(oClientInfo, cond.lConditionID))
                        {
                            if (bAdded)
                            {
                                oPurchaseOrder.Payments.bClear();
                                oPayment.oMember.set_Prop("IsDefault", -1);
                                bAdded = false;
                            }
                            if (cond.dtValutaDate > DateTime.MinValue)
                            {
                                // A valuta date that differs from the invoice date marks the
                                // payment as fixed-date.
                                if (cond.dtValutaDate != dtOrderDate)
                                {
                                    oPayment.oMember.set_Prop("IsFixedDate", -1);
                                }
                                oPayment.oMember.set_Prop("ValutaDate", cond.dtValutaDate);
                            }
                            if (cond.cPaymentSum > decimal.Zero)
                            {
                                oPayment.oMember.set_Prop("PaymentSum", cond.cPaymentSum);
                            }
                            // The condition description is copied unless the entry's assignment
                            // type is PaymentCondition.
                            if (cond.lAssigned != (int)ZUGFeRDEnums.wfPaymentAssigned.PaymentCondition)
                            {
                                oPayment.oMember.set_Prop("ConditionDesc", cond.sConditionDesc);
                            }

                            oPurchaseOrder.Payments.bAdd(oPayment);
                        }
                    }
                }
            }

            string sCurrencyUnit = this.CurrUnit;

            SupplyChainTradeTransactionType transaction = this.mDocument.SupplyChainTradeTransaction;

            // The currency is set only if it exists in tdCurrencies.
            if (!string.IsNullOrEmpty(sCurrencyUnit) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurrencyUnit.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oPurchaseOrder.oMember.set_Prop("CurrUnit", sCurrencyUnit);
            }

            //Kopf
            HeaderTradeAgreementType oAgr = transaction.ApplicableHeaderTradeAgreement;
            //LieferAnschrift
            TradePartyType oBuyerTradeParty = oAgr.SellerTradeParty;
            // oBuyerTradeParty holds the invoice's seller party, which fills the order's main
            // address. Its VA registration becomes VATNumber when shorter than 16 characters.
            if (oBuyerTradeParty != null)
            {
                ZUGFeRDImport.mSetTradeParty(oPurchaseOrder.oMember, oBuyerTradeParty, string.Empty);

                if (oBuyerTradeParty.SpecifiedTaxRegistration != null)
                {
                    foreach (TaxRegistrationType reg in oBuyerTradeParty.SpecifiedTaxRegistration)
                    {
                        switch (reg.ID.schemeID)
                        {
                            case "VA":
                                string sVatNr = reg.ID.Value;
                                if (!string.IsNullOrEmpty(sVatNr) && sVatNr.Length < 16)
                                {
                                    oPurchaseOrder.oMember.set_Prop("VATNumber", sVatNr);
                                }
                                break;
                        }
                    }
                }
            }
            //VersandAnschrift
            TradePartyType oShipToParty = transaction.ApplicableHeaderTradeDelivery.ShipToTradeParty;
            // The ship-to party fills the SA-prefixed fields, and the ultimate ship-to party fills
            // the PA-prefixed ones.
            if (oShipToParty != null)
            {
                ZUGFeRDImport.mSetTradeParty(oPurchaseOrder.oMember, oShipToParty, "SA");
            }

            TradePartyType oUltimateShipToParty = transaction.ApplicableHeaderTradeDelivery.UltimateShipToTradeParty;
            if (oUltimateShipToParty != null)
            {
                ZUGFeRDImport.mSetTradeParty(oPurchaseOrder.oMember, oUltimateShipToParty, "PA");
            }

            // A reference order stored in client values wins; otherwise the helper searches using
            // the transaction and supplier. A found order also supplies its project, plus project
            // attributes when that setting is on.
            int lReferenceOrderID = dorrador.Sys.Data.ClientValues.glGetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID", 0);
            if (lReferenceOrderID == 0)
            {
                lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, oPurchaseOrder.oMember.get_lProp("OrderType", 0), this.mDocument.SupplyChainTradeTransaction, lSupplier);
            }
            if (lReferenceOrderID > 0)
            {
                oPurchaseOrder.oMember.set_Prop("ReferenceOrderID", lReferenceOrderID);
                int lProjectID = DataMethods.glGetDBValue(oClientInfo, "ProjectID", "tdPurchaseOrders", "OrderID=" + lReferenceOrderID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lProjectID > 0)
                {
                    oPurchaseOrder.oMember.set_Prop("ProjectID", lProjectID);
                    if(dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes", false))
                    {
                        Purchase.Orders.PurchaseOrderMethods.gbSetProjectAttributes(oClientInfo, oPurchaseOrder);
                    }
                }
            }

            // iPos is the index of the next position and is advanced only after a position is
            // created, so failed creations leave no gap.
            int iPos, lProductID;
            iPos = 0;
            if (transaction.IncludedSupplyChainTradeLineItem != null)
            {

                foreach (SupplyChainTradeLineItemType oPos in transaction.IncludedSupplyChainTradeLineItem)
                {
                    TradeProductType oProduct = oPos.SpecifiedTradeProduct;

                    int lServiceChargePos = 0;
                    int lTextPos = 0;

                    #region Position
                    // Resolves the product and returns lServiceChargePos and lTextPos by
                    // reference. The position type used below is taken from lServiceChargePos.
                    lProductID = ZUGFeRDHelper.lGetProductId(oClientInfo, oProduct, ZUGFeRDEnums.wfOrderType.Purchase, lSupplier, ref lServiceChargePos, ref lTextPos);

                    if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oPurchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, iPos, lProductID, lServiceChargePos, ref lCreatePositionsError))
                    {
                        continue;
                    }
                    // The new position is read at iPos before the increment.
                    Purchase.Orders.PurchaseOrderPos oPurchasePos = oPurchaseOrder.Positions.get_oItem(iPos);
                    iPos += 1;

                    ZUGFeRDImport.mSetMainPosProperty(oClientInfo, ZUGFeRDEnums.wfOrderType.Purchase, oPurchasePos.oMember, lReferenceOrderID, lProductID);

                    // default PosText
                    string sPosText = oPos.AssociatedDocumentLineDocument.sGetTotalContent();
                    if (sPosText.bIsNotNullOrEmpty())
                    {
                        // The line text becomes PosText only when it differs from both names
                        // already on the position.
                        if (oPurchasePos.oMember.get_sProp("Name2", "") != sPosText && (oPurchasePos.oMember.get_sProp("Name1", "") != sPosText))
                        {
                            oPurchasePos.oMember.set_Prop("PosText", sPosText);
                        }
                    }

                    // Text positions get no position number and skip all pricing.
                    if (lServiceChargePos == (int)ZUGFeRDEnums.wfPosType.Text)
                    {
                        oPurchasePos.oMember.set_Prop("PosNumber", string.Empty);

                        //If PosText is short enough save there
                        if (sPosText.Length <= 50 && !sPosText.Contains("<"))
                        {
                            oPurchasePos.oMember.set_Prop("Name1", sPosText);
                            oPurchasePos.oMember.set_Prop("PosText", string.Empty);
                        }
                    }
                    else
                    {
                        // Product lines start with Discount 0. A discount is set below only from
                        // allowances or from the gross/net gap.
                        oPurchasePos.oMember.set_Prop("Discount", 0);

                        oPurchasePos.oMember.set_Prop("Name1", oProduct.Name.Value);



                        if (oPos.SpecifiedLineTradeDelivery.BilledQuantity != null)
                        {
                            string quantityUnitCode = oPos.SpecifiedLineTradeDelivery.BilledQuantity.unitCode;
                            quantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetUnitFromQuantityUnitCode(quantityUnitCode);
                            if (!string.IsNullOrEmpty(quantityUnitCode))
                            {
                                // The invoice unit is applied only when the position has no unit
                                // yet.
                                if (string.IsNullOrEmpty(oPurchasePos.oMember.get_sProp("Unit", "")))
                                {
                                    oPurchasePos.oMember.set_Prop("Unit", quantityUnitCode);
                                }
                            }
                        }

                        decimal cQuantity = decimal.Zero;
                        if (oPos.SpecifiedLineTradeDelivery.BilledQuantity != null)
                        {
                            cQuantity = oPos.SpecifiedLineTradeDelivery.BilledQuantity.Value;
                            // Fincancials purchase order types negate the billed quantity.
                            if (bFinance) cQuantity = -cQuantity;
                        }

                        decimal cPriceGross = decimal.Zero;
                        if (oPos.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice != null && oPos.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice.ChargeAmount != null)
                        {
                            cPriceGross = oPos.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice.ChargeAmount.Value;
                        }

                        decimal cPriceNet = decimal.Zero;
                        if (oPos.SpecifiedLineTradeAgreement.NetPriceProductTradePrice != null && oPos.SpecifiedLineTradeAgreement.NetPriceProductTradePrice.ChargeAmount != null)
                        {
                            cPriceNet = oPos.SpecifiedLineTradeAgreement.NetPriceProductTradePrice.ChargeAmount.Value;
                        }

                        // Without a gross price the net price is used instead.
                        if (cPriceGross == decimal.Zero) cPriceGross = cPriceNet;

                        ZUGFeRDImport.mSetPosPrice(oClientInfo, oPurchasePos.oMember, cPriceGross, cQuantity);

                        if (oPos.SpecifiedTradeProduct.IncludedReferencedProduct != null)
                        {
                            ZUGFeRDImport.mCreateVariants(oClientInfo, oPurchasePos, oPos.SpecifiedTradeProduct.IncludedReferencedProduct, lProductID, lSupplier, lTextPos);
                        }

                        if (oPos.SpecifiedLineTradeSettlement.ApplicableTradeTax != null)
                        {
                            // A tax that does not match the position's tax key adds its PosNumber
                            // to the warning list.
                            if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oPos.SpecifiedLineTradeSettlement.ApplicableTradeTax, oPurchasePos.oMember.get_lProp("TaxKey", 0)))
                            {
                                oCreatePositionsWarnings.Add(oPurchasePos.oMember.get_sProp("PosNumber", ""));
                            }
                        }

                        Purchase.Orders.PurchaseOrderPos oNewPosition = oPurchasePos;

                        // Only lines of position type 1 or 2 may store the first discount on the
                        // product position itself. Other types create a separate position for
                        // every discount.
                        bool bFirstDiscontAssigned = false;

                        if (lServiceChargePos == 2 || lServiceChargePos == 1)
                        {
                            bFirstDiscontAssigned = true;

                            // The line delivery date is the delivery note date, else the actual
                            // delivery event date; it is set only when found.
                            DateTime dtDeliveryNoteDate = DateTime.MinValue;
                            if (oPos.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument != null && oPos.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime != null)
                            {
                                dtDeliveryNoteDate = oPos.SpecifiedLineTradeDelivery.DeliveryNoteReferencedDocument.FormattedIssueDateTime.DateTimeString.dtGetDate();
                            }

                            if (dtDeliveryNoteDate == DateTime.MinValue)
                            {
                                if (oPos.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent != null && oPos.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime != null)
                                {
                                    dtDeliveryNoteDate = oPos.SpecifiedLineTradeDelivery.ActualDeliverySupplyChainEvent.OccurrenceDateTime.dtGetDate();
                                }
                            }

                            if (dtDeliveryNoteDate > DateTime.MinValue)
                            {
                                oNewPosition.oMember.set_Prop("DeliveryDate", dtDeliveryNoteDate);
                            }
                        }

                        TradePriceType oPosPriceType = oPos.SpecifiedLineTradeAgreement.GrossPriceProductTradePrice;

                        // The price unit is the gross price's basis quantity, with 0 treated as 1.
                        // It is also used for the allowance positions created below.
                        decimal cPosPriceUnit = decimal.Zero;
                        if (oPosPriceType != null)
                        {
                            if (oPosPriceType.BasisQuantity != null)
                            {
                                cPosPriceUnit = oPosPriceType.BasisQuantity.Value;
                            }
                            if (cPosPriceUnit == decimal.Zero)
                            {
                                cPosPriceUnit = decimal.One;
                            }
                            oNewPosition.oMember.set_Prop("PriceUnit", cPosPriceUnit);

                            // Allowances are processed only with a non-zero gross price, because
                            // the percentage below divides by it.
                            if (oPosPriceType.AppliedTradeAllowanceCharge != null && cPriceGross != decimal.Zero)
                            {
                                foreach (TradeAllowanceChargeType oCharge in oPosPriceType.AppliedTradeAllowanceCharge)
                                {
                                    decimal cDiscount;
                                    cDiscount = decimal.Zero;
                                    if (oCharge.CalculationPercent != null)
                                    {
                                        cDiscount = DataTypeFunctions.gcCCur(oCharge.CalculationPercent.Value);
                                    }
                                    else
                                    {
                                        if (oCharge.ActualAmount != null && oCharge.ActualAmount.Value != decimal.Zero)
                                        {
                                            // Example: a gross price of 200 with an allowance of
                                            // 10 gives |round(100 × 10 / 200, 1)| = 5.0.
                                            cDiscount = Math.Abs(decimal.Round(100 * oCharge.ActualAmount.Value / cPriceGross, 1));
                                        }
                                    }

                                    // A non-zero percentage turns later entries into sum
                                    // positions. The first one on a type 1 or 2 line is stored as
                                    // the product's Discount and creates no position.
                                    if (cDiscount != decimal.Zero)
                                    {
                                        lServiceChargePos = (int)ZUGFeRDEnums.wfPosType.Sum;
                                        if (bFirstDiscontAssigned == true)
                                        {
                                            oNewPosition.oMember.set_Prop("Discount", cDiscount);
                                            bFirstDiscontAssigned = false;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        // Without a percentage, the entry becomes a type 2
                                        // position carrying the amount.
                                        lServiceChargePos = 2;
                                    }

                                    decimal cActualAmount;
                                    cActualAmount = decimal.Zero;
                                    if (oCharge.ActualAmount != null)
                                    {
                                        cActualAmount = oCharge.ActualAmount.Value;
                                    }
                                    // Entries without an amount create no position.
                                    if (cActualAmount == decimal.Zero)
                                    {
                                        continue;
                                    }

                                    if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oPurchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, iPos, 0, lServiceChargePos, ref lCreatePositionsError))
                                    {
                                        continue;
                                    }
                                    oPurchasePos = oPurchaseOrder.Positions.get_oItem(iPos);
                                    iPos += 1;

                                    if (oCharge.Reason != null)
                                    {
                                        oPurchasePos.oMember.set_Prop("name1", oCharge.Reason.Value);
                                    }
                                    bool bIsCharge = false;
                                    if (oCharge.ChargeIndicator != null)
                                    {
                                        bIsCharge = oCharge.ChargeIndicator.Item;
                                    }

                                    if (lServiceChargePos == 2)
                                    {
                                        // Type 2 allowances get a negative amount; charges keep
                                        // their sign.
                                        if (!bIsCharge) cActualAmount *= -1;
                                    }
                                    else
                                    {
                                        oPurchasePos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.Pos);
                                        oPurchasePos.oMember.set_Prop("PosType", ZUGFeRDEnums.wfPosType.Sum);
                                        if (bIsCharge)
                                        {
                                            oPurchasePos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
                                        }
                                        else
                                        {
                                            oPurchasePos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.Discount);
                                        }
                                    }


                                    // Priced with the entry amount, the line quantity and the
                                    // line's price unit.
                                    ZUGFeRDImport.mSetPosPrice(oClientInfo, oPurchasePos.oMember, cActualAmount, cQuantity, cPosPriceUnit);

                                    if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oCharge.CategoryTradeTax, oPurchasePos.oMember.get_lProp("TaxKey", 0)))
                                    {
                                        oCreatePositionsWarnings.Add(oPurchasePos.oMember.get_sProp("PosNumber", ""));
                                    }

                                    // The percentage is stored on the new position too, and it is
                                    // 0 for amount-only entries.
                                    oPurchasePos.oMember.set_Prop("Discount", cDiscount);
                                }
                            }
                            else
                            {
                                // Without an allowance list, or with a zero gross price, type 1
                                // and 2 lines derive the discount from the gross/net gap.
                                if (bFirstDiscontAssigned == true)
                                {
                                    if (cPriceGross != cPriceNet && cPriceGross != decimal.Zero)
                                    {
                                        // Example: gross 50 and net 45 give round(100 × (1 − 0.9),
                                        // 1) = 10.0.
                                        decimal cDiscount = decimal.Round(DataTypeFunctions.gcCCur(100 * (decimal.One - cPriceNet / cPriceGross)), 1);
                                        if (cDiscount != decimal.Zero) oNewPosition.oMember.set_Prop("Discount", cDiscount);
                                    }
                                }
                            }
                        }

                    }
                    #endregion
                }
            }

            #region Header Footer-Positionen
            if (transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge != null)
            {
                TradeAllowanceChargeType[] oSettlementTradeAllowanceCharge = transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeAllowanceCharge;
                foreach (TradeAllowanceChargeType oAllowanceCharge in oSettlementTradeAllowanceCharge)
                {
                    // Allowances are negated and charges keep their sign. Zero amounts are
                    // skipped, and each remaining entry becomes a type 2 position with quantity 1.
                    decimal cCalcAmount = oAllowanceCharge.ActualAmount.Value;
                    if (!oAllowanceCharge.ChargeIndicator.Item)
                    {
                        cCalcAmount *= -1;
                    }
                    if (cCalcAmount == decimal.Zero)
                    {
                        continue;
                    }
                    int lPosType = 2;
                    if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oPurchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, iPos, 0, lPosType, ref lCreatePositionsError))
                    {
                        continue;
                    }
                    Purchase.Orders.PurchaseOrderPos oPurchasePos = oPurchaseOrder.Positions.get_oItem(iPos);
                    iPos += 1;

                    oPurchasePos.oMember.set_Prop("name1", oAllowanceCharge.Reason.Value);

                    ZUGFeRDImport.mSetPosPrice(oClientInfo, oPurchasePos.oMember, cCalcAmount, 1);

                    if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oAllowanceCharge.CategoryTradeTax, oPurchasePos.oMember.get_lProp("TaxKey", 0)))
                    {
                        oCreatePositionsWarnings.Add(oPurchasePos.oMember.get_sProp("PosNumber", ""));
                    }
                }
            }

            // Each logistics service charge becomes a type 2 position with quantity 1 and its
            // applied amount.
            if (transaction.ApplicableHeaderTradeSettlement.SpecifiedLogisticsServiceCharge != null)
            {
                foreach (LogisticsServiceChargeType oService in transaction.ApplicableHeaderTradeSettlement.SpecifiedLogisticsServiceCharge)
                {
                    if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oPurchaseOrder, ZUGFeRDEnums.wfOrderType.Purchase, iPos, 0, 2, ref lCreatePositionsError))
                    {
                        continue;
                    }
                    Purchase.Orders.PurchaseOrderPos oPurchasePos = oPurchaseOrder.Positions.get_oItem(iPos);
                    iPos += 1;

                    oPurchasePos.oMember.set_Prop("name1", oService.Description.Value);


                    decimal cTotalAmount = oService.AppliedAmount.Value;

                    ZUGFeRDImport.mSetPosPrice(oClientInfo, oPurchasePos.oMember, cTotalAmount, 1);

                    if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oService.AppliedTradeTax, oPurchasePos.oMember.get_lProp("TaxKey", 0)))
                    {
                        oCreatePositionsWarnings.Add(oPurchasePos.oMember.get_sProp("PosNumber", ""));
                    }
                }
            }
            #endregion

            // The memo lists the PosNumbers of all positions whose tax did not validate, in
            // singular or plural wording.
            if (oCreatePositionsWarnings.Count > 0)
            {
                string sWarning = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Daten wurden importiert") + ". " + dorrador.Sys.Tools.StringFunctions.vbCr();
                if (oCreatePositionsWarnings.Count == 1)
                {
                    sWarning = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Position");
                }
                else
                {
                    sWarning = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Positionen");
                }

                sWarning = sWarning + ": " + string.Join(",", oCreatePositionsWarnings);

                oPurchaseOrder.oMember.set_Prop("MemoText", sWarning);
            }

            // Both counts are stored as client values for the caller, and are written even when
            // they are 0.
            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsWarnings", oCreatePositionsWarnings.Count);
            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", lCreatePositionsError);

            // The event receives the order member, the order type and the invoice model before the
            // order is saved.
            DynamicObject oSaveOrderMembers = new DynamicObject();
            oSaveOrderMembers.set_Prop("Order", oPurchaseOrder.oMember);
            oSaveOrderMembers.set_Prop("OrderType", (int)ZUGFeRDEnums.wfOrderType.Purchase);
            oSaveOrderMembers.set_Prop("ZugferdDocument", this.mDocument);

            //Event beforeSave
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "Zugferd", "SaveOrder", "", oSaveOrderMembers);

            // The order is saved with true first. If that gives no positive ID, it is saved again
            // with false, and that second result is returned as is.
            int lOrderID = Purchase.Orders.PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, true);

            if (lOrderID <= 0)
            {
                lOrderID = Purchase.Orders.PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false);
            }

            return lOrderID;
        }

        /// <summary>
        /// Returns the document name and invoice number, e.g. a name Invoice with number 17 gives
        /// "Invoice: 17", or just the number without a name.
        /// </summary>
        public string GetDocumentName()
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
        /// Prepares an import. It finds the supplier, and with one found also the reference order
        /// and default condition. It then stores the reference order, seller party XML, payment
        /// condition XML and document name as client values and resets the error counter.
        /// lCreateOrder reads the reference order and conditions back. Returns the supplier ID, or
        /// 0.
        /// </summary>
        public int lGetTradePartyId(ClientInfo oClientInfo, ZUGFeRDEnums.wfOrderType lOrderType)
        {
            int lReferenceOrderID = 0;
            int lSupplierID = ZUGFeRDHelper.lGetSupplierId(oClientInfo, this);
            int lDefaultPaymentCondition = 0;

            if (lSupplierID != 0)
            {
                lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, (int)ZUGFeRDEnums.wfSalesOrderType.Purchase_Order, mDocument.SupplyChainTradeTransaction, lSupplierID);
                lDefaultPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            var sellerTradePartys = this.GetSellerTradeParty();
            ZUGFeRDHelper.TradePartyType sellerTradeParty = new ZUGFeRDHelper.TradePartyType(sellerTradePartys);

            ZUGFeRDHelper.PaymentConditions conditions = this.GetPaymentConditions(oClientInfo, lDefaultPaymentCondition);

            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID", lReferenceOrderID);
            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_SellerTradePartyNames", sellerTradeParty.ToXmlString());
            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", conditions.ToXmlString());
            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_HeaderExchangedDocument", this.GetDocumentName());
            dorrador.Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", 0);

            return lSupplierID;
        }

        /// <summary>
        /// Writes the invoice into the temporary accounting import tables for a user and returns
        /// the new header ID. It can log the XML to disk, then builds the header from dates,
        /// supplier defaults, currency, payment reference, condition, party and grand total.
        /// Earlier temporary rows of the same user or mail document are deleted, the header and one
        /// row per line with an amount are inserted, and the most frequent tax rate moves to the
        /// header.
        /// </summary>
        public int lProcessZUGFeRDAccountingImport(ClientInfo oClientInfo, string sUser, int lSupplierID, int lDocumentID, int lMailID)
        {
            string sOriginalOrderNumber = string.Empty;

            // Errors while reading the number or writing the log file are logged and do not stop
            // the import.
            try
            {
                sOriginalOrderNumber = this.GetInvoiceNumber().Replace("*", "");

                // The log copy is written only for imports without a mail and with the
                // LogZUGFeRDImport setting on.
                if (lMailID == 0 && dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "LogZUGFeRDImport"))
                {
                    string sRootPath = oClientInfo.sDocPath;
                    string sCode = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
                    string sPath = System.IO.Path.Combine(sRootPath, StringFunctions.gsEncryptString(sCode), "ZUGFeRDImport");
                    string sFileNumber = sOriginalOrderNumber;
                    // Characters invalid in file names become underscores, and the tick count
                    // makes each log file name distinct per call.
                    foreach (char cInvalid in System.IO.Path.GetInvalidFileNameChars())
                    {
                        sFileNumber = sFileNumber.Replace(cInvalid, '_');
                    }
                    string sFile = System.IO.Path.Combine(sPath, "ZUGfERD_" + sFileNumber + "_" + System.DateTime.Now.Ticks.ToString() + ".xml");
                    if (!(dorrador.Sys.FileObjects.FileSystem.FolderExists(sPath)))
                    {
                        dorrador.Sys.FileObjects.FileSystem.CreateFolder(sPath);
                    }
                    // Tested again after CreateFolder; if the folder still does not exist, nothing
                    // is written.
                    if(dorrador.Sys.FileObjects.FileSystem.FolderExists(sPath))
                    {
                        if (dorrador.Sys.FileObjects.FileSystem.FileExists(sFile))
                        {
                            dorrador.Sys.FileObjects.FileSystem.DeleteFile(sFile);
                        }
                        this.bWrite(sFile);
                    }
                }
            }
            catch(Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
            }

            DateTime dtOrderDate = this.InvoiceDate;
            DateTime dtBookingDate = this.BuyerOrderDate;
            DateTime dtDeliveryDate = this.DeliveryDate;
            DateTime dtValutaDate = this.DueDate;

            // If BuyerOrderDate is missing, use OrderDate to
            if (dtBookingDate == DateTime.MinValue)
            {
                dtBookingDate = dtOrderDate;
            }
            if (dtValutaDate == DateTime.MinValue)
            {
                dtValutaDate = dtOrderDate;
            }

            DynamicObject oTempOrder = new DynamicObject();
            oTempOrder.set_Prop("DocumentID", lDocumentID);
            oTempOrder.set_Prop("SupplierID", lSupplierID);
            oTempOrder.set_Prop("DocumentDate", dtOrderDate);
            oTempOrder.set_Prop("BookingDate", dtBookingDate);
            oTempOrder.set_Prop("OrigOrderNumber", sOriginalOrderNumber);
            oTempOrder.set_Prop("BookingText", "ZUGFeRD EK-Beleg " + sOriginalOrderNumber);
            // Starts at 0 and is replaced only when a grand total exists.
            oTempOrder.set_Prop("TotalAmount", 0);

            if (lMailID > 0)
            {
                oTempOrder.set_Prop("MailID", lMailID);
            }

            int lPaymentConditionID = 0;
            if (lSupplierID > 0)
            {
                // A known supplier provides the default impersonal account and payment condition.
                oTempOrder.set_Prop("ImpersonalAccountID", DataMethods.glGetDBValue(oClientInfo, "DefaultImpersonalAccountID", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient));
                lPaymentConditionID = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                oTempOrder.set_Prop("PaymentConditionID", lPaymentConditionID);
            }

            string sCurrencyUnit = this.CurrUnit;

            SupplyChainTradeTransactionType transaction = this.mDocument.SupplyChainTradeTransaction;

            if (!string.IsNullOrEmpty(sCurrencyUnit) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurrencyUnit.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oTempOrder.set_Prop("CurrUnit", sCurrencyUnit);
            }

            if (transaction.ApplicableHeaderTradeSettlement != null)
            {
                if (transaction.ApplicableHeaderTradeSettlement.PaymentReference != null)
                {
                    oTempOrder.set_Prop("idcDtaRefNr", transaction.ApplicableHeaderTradeSettlement.PaymentReference.Value);
                }

                // The payment type code comes from the first payment means only.
                string sPaymentTypeCode = null;
                if (transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null)
                {
                    if (transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Length > 0)
                    {
                        PaymentMeansCodeType paymentTypeCode = transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
                        if (paymentTypeCode != null)
                        {
                            sPaymentTypeCode = paymentTypeCode.Value.ToString();
                        }
                    }
                }

                if (transaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms != null)
                {
                    ZUGFeRDHelper.PaymentConditions conditions = new ZUGFeRDHelper.PaymentConditions(oClientInfo, dtBookingDate, transaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms, lPaymentConditionID, sPaymentTypeCode);
                    if (conditions.Conditions.Count > 0)
                    {
                        foreach (ZUGFeRDHelper.PaymentCondition cond in conditions.Conditions)
                        {
                            // The first condition that differs from the supplier's default
                            // replaces it; entries equal to the default are skipped.
                            if (cond.lConditionID == lPaymentConditionID) continue;
                            oTempOrder.set_Prop("PaymentConditionID", cond.lConditionID);
                            break;
                        }
                    }
                }

                TradePartyType oBuyerPartner = null;
                if (transaction.ApplicableHeaderTradeDelivery != null) oBuyerPartner = transaction.ApplicableHeaderTradeDelivery.UltimateShipToTradeParty;



                // The ultimate ship-to party takes precedence over the seller party for the header
                // address.
                if (oBuyerPartner != null)
                {
                    ZUGFeRDImport.mSetTradeParty(oTempOrder, oBuyerPartner, string.Empty);
                }
                else
                {
                    if (transaction.ApplicableHeaderTradeAgreement != null) ZUGFeRDImport.mSetTradeParty(oTempOrder, transaction.ApplicableHeaderTradeAgreement.SellerTradeParty, string.Empty);
                }

                if (transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation != null && transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount != null)
                {
                    var grandTotalAmount = transaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementHeaderMonetarySummation.GrandTotalAmount;
                    decimal cTotalAmount = decimal.Zero;
                    foreach (var amount in grandTotalAmount)
                    {
                        // Same currency rule as GrandTotalAmount: amounts without currency or in
                        // the invoice currency are added.
                        if (amount.currencyID == null || amount.currencyID == sCurrencyUnit)
                        {
                            cTotalAmount += amount.Value;
                        }
                    }

                    oTempOrder.set_Prop("TotalAmount", cTotalAmount);
                }
            }

            //Delete temporary data
            string sClause;
            // Without a mail, all mail-less temporary imports of this user are removed; with a
            // mail, only those of that mail and document.
            if (lMailID == 0)
            {
                sClause = "(MailID IS NULL OR MailID=0) AND UserInitials=" + sUser.gs2Sql();
            }
            else
            {
                sClause = "MailID=" + lMailID.ToString() + " AND DocumentID=" + lDocumentID.ToString();
            }
            // Positions are deleted first, selected through the headers that are about to be
            // deleted.
            DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID IN (SELECT TempAccountingImportID FROM tdZUGFeRDTempAccountingImport WHERE " + sClause + ")");
            DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImport", sClause);

            //Save data
            int lTempAccountingImportID = RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImport");
            oTempOrder.set_Prop("TempAccountingImportID", lTempAccountingImportID);
            oTempOrder.set_Prop("UserInitials", sUser);

            //Save header
            string sStmt = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oTempOrder, "tdZUGFeRDTempAccountingImport");
            DataMethods2.glDBExecute(oClientInfo, sStmt);

            #region Spalten

            if (this.CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem != null)
            {
                foreach (SupplyChainTradeLineItemType oPos in this.CrossIndustryDocumentType.SupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
                {
                    // Each line is wrapped separately, so a failing line is logged and the rest
                    // are still inserted.
                    try
                    {
                        DynamicObject oTempOrderPos = new DynamicObject();

                        if (oPos.SpecifiedTradeProduct != null && oPos.SpecifiedTradeProduct.Name != null)
                        {
                            oTempOrderPos.set_Prop("PosName", oPos.SpecifiedTradeProduct.Name.Value);
                            // Names longer than 100 characters are cut to 100.
                            if (oTempOrderPos.get_sProp("PosName", "").Length > 100)
                            {
                                oTempOrderPos.set_Prop("PosName", oTempOrderPos.get_sProp("PosName", "").gsLeft(100));
                            }
                        }

                        if (oPos.SpecifiedLineTradeSettlement != null)
                        {
                            if (oPos.SpecifiedLineTradeSettlement.ApplicableTradeTax != null)
                            {
                                oTempOrderPos.set_Prop("TaxPercent", ZUGFeRDImport.cGetTaxRate(oClientInfo, oPos.SpecifiedLineTradeSettlement.ApplicableTradeTax));
                                // The tax key is looked up from the computed percentage.
                                oTempOrderPos.set_Prop("TaxKey", dorrador.Sys.Tools.DataTypeFunctions.glCInt(ZUGFeRDMethods.gsGetTaxKey(oClientInfo, oTempOrderPos.get_cProp("TaxPercent", decimal.Zero))));
                            }


                            if (oPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation != null)
                            {
                                decimal cAmount = decimal.Zero;
                                if (oPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount != null) cAmount = oPos.SpecifiedLineTradeSettlement.SpecifiedTradeSettlementLineMonetarySummation.LineTotalAmount.Value;
                                oTempOrderPos.set_Prop("Amount", cAmount);
                            }

                        }

                        // Lines with no amount or an amount of 0 are not stored.
                        if (oTempOrderPos.get_cProp("Amount", decimal.Zero) != decimal.Zero)
                        {
                            oTempOrderPos.set_Prop("TempAccountingImportPosID", RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImportPos"));
                            oTempOrderPos.set_Prop("TempAccountingImportID", lTempAccountingImportID);

                            sStmt = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oTempOrderPos, "tdZUGFeRDTempAccountingImportPos");
                            DataMethods2.glDBExecute(oClientInfo, sStmt);
                        }
                    }
                    catch (Exception ex)
                    {
                        oClientInfo.LogSysEvent("ProcessZUGFeRDAccountingImport: " + ex.ToString());
                    }
                }
            }
            #endregion

            //Recordset
            Recordset oTempRecordset = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 TaxPercent", "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID=" + lTempAccountingImportID.ToString(), "TaxPercent", "Count(*) DESC");

            // Groups the positions by tax percentage and takes the most frequent one. Example:
            // three lines at 19 and one at 7 give the header the 19 key, and the three lines then
            // get TaxKey NULL, so only deviating lines keep a key.
            if (oTempRecordset.RecordCount > 0)
            {
                string sTaxkey = ZUGFeRDMethods.gsGetTaxKey(oClientInfo, oTempRecordset.get_Item("TaxPercent").cValue);
                if (sTaxkey.Length > 0)
                {
                    DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImport", "TaxKey=" + sTaxkey.gs2Sql(), "TempAccountingImportID=" + lTempAccountingImportID.ToString());
                    DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TaxKey=NULL", "TempAccountingImportID=" + lTempAccountingImportID.ToString() + " AND TaxKey=" + sTaxkey.gs2Sql());
                }
            }

            return lTempAccountingImportID;
        }

        /// <summary>
        /// Builds payment conditions from the invoice's payment terms, invoice date, default
        /// condition and the type code of the first payment means.
        /// </summary>
        public ZUGFeRDHelper.PaymentConditions GetPaymentConditions(ClientInfo oClientInfo, int lDefaultPaymentCondition)
        {
            string sPaymentTypeCode = null;

            if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null)
            {
                if (this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Length > 0)
                {
                    PaymentMeansCodeType paymentTypeCode = this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
                    if (paymentTypeCode != null)
                    {
                        sPaymentTypeCode = paymentTypeCode.Value.ToString();
                    }
                }
            }


            return new ZUGFeRDHelper.PaymentConditions(oClientInfo, this.InvoiceDate, this.mDocument.SupplyChainTradeTransaction.ApplicableHeaderTradeSettlement.SpecifiedTradePaymentTerms, lDefaultPaymentCondition, sPaymentTypeCode);
        }

        /// <summary>
        /// Appends a non-empty note to the header notes, creating ExchangedDocument with a one-slot
        /// array when it is missing. The new note always goes into the last slot.
        /// </summary>
        public void AddHeaderNote(string sNote)
        {
            if (sNote.bIsNotNullOrEmpty())
            {
                NoteType oNote = new NoteType() { Content = new TextType() { Value = sNote } };

                // Add Element to Existing Notes or Create
                if (this.CrossIndustryDocumentType.ExchangedDocument == null)
                {
                    this.CrossIndustryDocumentType.ExchangedDocument = new ExchangedDocumentType
                    {
                        IncludedNote = new NoteType[1]
                    };
                }
                else
                {
                    NoteType[] docNotes = this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote;
                    // Resizing a null array gives a one-element array, so this works with or
                    // without existing notes.
                    Array.Resize<NoteType>(ref docNotes, (docNotes == null ? 0 : docNotes.Length) + 1);
                    this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote = docNotes;
                }

                this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote[this.CrossIndustryDocumentType.ExchangedDocument.IncludedNote.GetUpperBound(0)] = oNote;
            }
        }

        /// <summary>
        /// Appends attachments to the agreement's additional references: the sales order PDF when
        /// one is produced, then the order's stored documents. Each document ID is used once, file
        /// names are kept distinct, and each attachment carries its ID as IssuerAssignedID. The
        /// combined array replaces the old one.
        /// </summary>
        public void AddOrderDocuments(ClientInfo oClientInfo, int lOrderID)
        {
            ReferencedDocumentType[] oReferencedDocument = this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.AdditionalReferencedDocument;
            if (oReferencedDocument == null)
            {
                oReferencedDocument = new ReferencedDocumentType[0];
            }

            HashSet<string> fileNames = new HashSet<string>();

            //PDF
            var oPDF = dorrador.FrontendApp.Print.ToolFunctions.goGetSalesOrderPDF(oClientInfo, lOrderID);
            // The PDF name is the order number plus .pdf. It is added to the name set first, so a
            // later document with the same name is renamed.
            if ((object)oPDF != null)
            {

                Array.Resize<ReferencedDocumentType>(ref oReferencedDocument, oReferencedDocument.Length + 1);
                ReferencedDocumentType oReference = new ReferencedDocumentType() { TypeCode = new DocumentCodeType() { Value = DocumentCodeContentType.Item916 } };
                oReferencedDocument[oReferencedDocument.GetUpperBound(0)] = oReference;

                string sOrderNumber = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + lOrderID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sFilename = sOrderNumber + ".pdf";

                oReference.AttachmentBinaryObject = new BinaryObjectType() { Value = oPDF.oPDFStream(), filename = sFilename, mimeCode = "application/pdf" };
                fileNames.Add(sFilename);
                oReference.IssuerAssignedID = new IDType() { Value = lOrderID.ToString() };
            }

            //Photos and Documents
            HashSet<int> usedDocs = new HashSet<int>();
            ZUGFeRDHelper.AdditionalReferencedDocument[] additionalReferenceDocuments = ZUGFeRDHelper.mGetAdditionalReferencedDocuments(oClientInfo, lOrderID);

            if (additionalReferenceDocuments != null && additionalReferenceDocuments.Length > 0)
            {
                foreach (ZUGFeRDHelper.AdditionalReferencedDocument doc in additionalReferenceDocuments)
                {
                    // HashSet.Add returns false for a repeated document ID, which skips that
                    // document.
                    if (usedDocs.Add(doc.DocumentID))
                    {
                        // Documents without binary data are skipped, and no reference entry is
                        // created for them.
                        byte[] data = Sys.Document.DocumentTools.galGetDocumentBinaryData(oClientInfo, doc.DocumentID);
                        if (data != null)
                        {
                            Array.Resize<ReferencedDocumentType>(ref oReferencedDocument, oReferencedDocument.Length + 1);
                            ReferencedDocumentType oReference = new ReferencedDocumentType() { TypeCode = new DocumentCodeType() { Value = DocumentCodeContentType.Item916 } };
                            oReferencedDocument[oReferencedDocument.GetUpperBound(0)] = oReference;

                            string sFilename = doc.Name;
                            // A name already in use is replaced by the helper with an unused
                            // variant before being stored.
                            if (!fileNames.Add(sFilename))
                            {
                                sFilename = ZUGFeRDHelper.msGetFileName(fileNames, sFilename, 1);
                            }

                            oReference.AttachmentBinaryObject = new BinaryObjectType() { Value = data, filename = sFilename, mimeCode = doc.DocumentTypeDesc };

                            oReference.IssuerAssignedID = new IDType() { Value = doc.DocumentID.ToString() };
                        }
                    }
                }
            }

            this.CrossIndustryDocumentType.SupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.AdditionalReferencedDocument = oReferencedDocument;
        }
    }
}
