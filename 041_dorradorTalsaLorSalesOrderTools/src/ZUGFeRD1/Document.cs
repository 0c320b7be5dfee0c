/*
 * Builds and reads ZUGFeRD invoice XML around one CrossIndustryDocumentType held in mDocument,
 * which every member reads or changes. The SalesOrder constructor fills it through a fixed
 * sequence of private mAdd… and mSet… helpers. These copy order, position, payment and division
 * data from the database, and they drop unneeded elements by setting them to null; bWrite and
 * sGetContent then serialize the result with fixed namespace prefixes. The other constructors
 * deserialize existing XML, after which the date and amount properties, the supplier and customer
 * lookups, lCreateOrder and lProcessZUGFeRDAccountingImport turn the document into a purchase
 * order or temporary accounting rows. lGetTradePartyId stores client values, such as the reference
 * order ID and the payment conditions, that lCreateOrder reads back when they are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using dorrador.TalsaLor.BaseGeneral.Extension;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.FileObjects;
using System.Xml.Serialization;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Documents;
using dorrador.TalsaLor.Purchase.Orders;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1
{
    /// <summary>
    /// Klasse mit der die ZUGFeRD-XML Datei erstellt bzw. eingelesen werden kann.
    /// </summary>
    public class Document : IDocument
    {
        /// <summary>
        /// Base-Namespace für das Invoice-Dokument
        /// </summary>
        internal static readonly string sInvoiceNamespace = "urn:ferd:CrossIndustryDocument:invoice:1p0";
        /// <summary>
        /// Namespace für die Assembly ReusableAggregateBusinessInformationEntity:12
        /// </summary>
        internal static readonly string sReusableAggregateBusinessInformationEntityNamespace = 
            "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:12";      
        /// <summary>
        /// interne BO
        /// </summary>
        CrossIndustryDocumentType mDocument;
        /// <summary>
        /// Serializer der ZUGFeRD-XML
        /// </summary>
        System.Xml.Serialization.XmlSerializer mSerializer =
            new System.Xml.Serialization.XmlSerializer(typeof(CrossIndustryDocumentType));
        /// <summary>
        /// Serializer Settings für die ZUGFeRD-XML
        /// </summary>
        System.Xml.Serialization.XmlSerializerNamespaces mXmlSerializerNamespaces;
        /// <summary>
        /// Liste mit den Supplier-Ids (SellerTradeParty.ID)
        /// </summary>
        List<string> mSupplierIds;
        /// <summary>
        /// Liste mit den Customer-Ids (BuyerTradeParty.ID)
        /// </summary>
        List<string> mCustomerIds;
        /// <summary>
        /// Liste mit den Supplier-Namen
        /// </summary>
        List<string> mSupplierNames;
        /// <summary>
        /// Liste mit den Customer-Namen
        /// </summary>
        List<string> mCustomerNames;
        /// <summary>
        /// Das ZUGFeRD-Profil für den Export Desc.-Format
        /// </summary>
        const string msProfil = "extended";

        /// <summary>
        /// Naming convention for the DataType, see https://stackoverflow.com/questions/9679564/is-there-a-naming-convention-for-xml-namespaces
        /// </summary>
        internal string sDocumentContextParameterType
        {
            // The guideline ID is the invoice namespace, a colon and the fixed profile, e.g.
            // "urn:ferd:CrossIndustryDocument:invoice:1p0:extended";
            // mAddGuidelineSpecifiedDocumentContextParameter adds it to every document built from
            // a SalesOrder.
            get { return sInvoiceNamespace + ":" + msProfil; }
        }

        private const string msUnqualifiedDataTypeNamespace = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:15";
        private const string msQualifiedDataTypeNamespace = "urn:un:unece:uncefact:data:standard:QualifiedDataType:12";

        /// <summary>
        /// Built on first use and then shared by bWrite and sGetContent, so serialized output binds
        /// the xsi, rsm, ram, udt and qdt prefixes to these namespaces instead of prefixes
        /// XmlSerializer would choose on its own.
        /// </summary>
        System.Xml.Serialization.XmlSerializerNamespaces XmlSerializerNamespaces
        {
            get
            {
                if (mXmlSerializerNamespaces == null)
                {
                    mXmlSerializerNamespaces = new System.Xml.Serialization.XmlSerializerNamespaces();
                    mXmlSerializerNamespaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    mXmlSerializerNamespaces.Add("rsm", sInvoiceNamespace);
                    mXmlSerializerNamespaces.Add("ram", sReusableAggregateBusinessInformationEntityNamespace);
                    mXmlSerializerNamespaces.Add("udt", msUnqualifiedDataTypeNamespace);
                    mXmlSerializerNamespaces.Add("qdt", msQualifiedDataTypeNamespace);                   
                }
                return mXmlSerializerNamespaces;
            }
        }

        /// <summary>
        /// Returns the mDocument field itself, so changes made through it appear in everything
        /// serialized later; after a deserializing constructor it is null when the "as" cast found
        /// a different type.
        /// </summary>
        public CrossIndustryDocumentType CrossIndustryDocumentType
        {
            get
            {
                return mDocument;
            }
        }

        /// <summary>
        /// Holt das erste Objekt in der ApplicableSupplyChainTradeAgreement-Liste
        /// Ist die Liste leer, wird ein neues Objekt angelegt.
        /// </summary>
        SupplyChainTradeAgreementType mFirstSupplyChainTradeAgreement
        {
            get
            {
                // Reading this property changes the document: when there is no agreement yet, an
                // empty SupplyChainTradeAgreementType is appended first, so index 0 exists
                // afterwards. The BuyerOrderDate and CustomerOrderDate setters rely on this.
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count == 0)
                    mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Add(new SupplyChainTradeAgreementType());
                return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0];
            }
        }

        /// <summary>
        /// Holt das erste Objekt in der BillingSpecifiedPeriod-Liste
        /// Ist die Liste leer, wird ein neues Objekt angelegt.
        /// </summary>
        SpecifiedPeriodType mFirstBillingSpecifiedPeriod
        {
            get
            {
                // Same pattern for the billing period: an empty SpecifiedPeriodType is appended
                // when the list is empty, which lets the DueDate setter write CompleteDateTime
                // without checking the count, while the DueDate getter checks the count itself so
                // that reading never adds an element.
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.BillingSpecifiedPeriod.Count == 0)
                    mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.BillingSpecifiedPeriod.Add(new SpecifiedPeriodType());
                return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.BillingSpecifiedPeriod[0];
            }
        }

        /// <summary>
        /// Datum der Rechnung
        /// </summary>
        public DateTime InvoiceDate
        {
            get
            {
                // IssueDateTime.Item holds the date in the document's own form; dtGetDate converts
                // it to DateTime and SetDate writes it back. There are no null checks, so the
                // header must carry IssueDateTime and its Item.
                return mDocument.HeaderExchangedDocument.IssueDateTime.Item.dtGetDate();
            }
            set
            {
                mDocument.HeaderExchangedDocument.IssueDateTime.Item.SetDate(value);
            }
        }

        /// <summary>
        /// Versanddatum
        /// </summary>
        public DateTime DespatchDate
        {
            get
            {
                return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.DespatchAdviceReferencedDocument.GetIssueDateTime();
            }
            set
            {
                mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.DespatchAdviceReferencedDocument.SetIssueDateTime(value);
            }
        }

        /// <summary>
        /// Lieferdatum (Lieferschein, sonst tatsächliches Lieferdatum)
        /// </summary>
        public DateTime DeliveryDate
        {
            get
            {
                // The delivery note date wins; only when it comes back as DateTime.MinValue are
                // the actual delivery events searched in list order. Example: no delivery note
                // date and events [MinValue, a real date] returns the real date; if every event is
                // MinValue, or there are none, MinValue is returned. The setter writes only the
                // delivery note date, so a value set here hides the events on the next read.
                DateTime dt = mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.DeliveryNoteReferencedDocument.GetIssueDateTime();
                if (dt == DateTime.MinValue)
                {
                    foreach (DateTimeType dateTime in mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent)
                    {
                        dt = dateTime.Item.dtGetDate();
                        if (dt > DateTime.MinValue)
                            return dt;
                    }
                }
                return dt;
            }
            set
            {
                mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.DeliveryNoteReferencedDocument.SetIssueDateTime(value);
            }
        }

        /// <summary>
        /// Datum der Bestellung
        /// </summary>
        public DateTime BuyerOrderDate
        {
            get
            {
                // Checks both list counts directly rather than through
                // mFirstSupplyChainTradeAgreement, so reading never appends an empty agreement.
                // With no agreement or no buyer order reference the result is DateTime.MinValue,
                // which lCreateOrder and lProcessZUGFeRDAccountingImport replace by the invoice
                // date.
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count > 0)
                {
                    if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0].BuyerOrderReferencedDocument.Count > 0)
                    {
                        // IssueDateTime of a referenced document is held as a string; wrapping it
                        // in DateTimeTypeDateTimeString reuses the same dtGetDate conversion as
                        // the header dates.
                        DateTimeTypeDateTimeString dt = new DateTimeTypeDateTimeString(mFirstSupplyChainTradeAgreement.BuyerOrderReferencedDocument[0].IssueDateTime);
                        return dt.dtGetDate();
                    }
                }
                return DateTime.MinValue;
            }
            set
            {
                // An agreement is created through mFirstSupplyChainTradeAgreement if needed, but
                // the buyer order reference list is indexed directly, so it must already contain
                // at least one entry before this setter is used.
                mFirstSupplyChainTradeAgreement.BuyerOrderReferencedDocument[0].SetIssueDateTime(value);
            }
        }

        /// <summary>
        /// SellerOrderDate (wird im ZUGFeRD-Format nicht verwendet)
        /// </summary>
        public DateTime SellerOrderDate
        {
            get
            {
                // Reading always yields DateTime.MinValue and writing has no effect; no element of
                // the document holds this date.
                return DateTime.MinValue;
            }
            set
            {
            }
        }

        /// <summary>
        /// Datum der Bestellung vom Kunden
        /// </summary>
        public DateTime CustomerOrderDate
        {
            get
            {
                // Same rules as BuyerOrderDate, but for the customer order reference: reading
                // never changes the document and yields DateTime.MinValue when either list is
                // empty, while the setter expects an existing first
                // CustomerOrderReferencedDocument.
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count > 0)
                {
                    if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0].CustomerOrderReferencedDocument.Count > 0)
                    {
                        DateTimeTypeDateTimeString dt = new DateTimeTypeDateTimeString(mFirstSupplyChainTradeAgreement.CustomerOrderReferencedDocument[0].IssueDateTime);
                        return dt.dtGetDate();
                    }
                }
                return DateTime.MinValue;
            }
            set
            {
                mFirstSupplyChainTradeAgreement.CustomerOrderReferencedDocument[0].SetIssueDateTime(value);
            }
        }

        /// <summary>
        /// Vollständigkeitsdatum 
        /// </summary>
        public DateTime CompleteDate
        {
            get
            {
                // Reads the header's effective period. mAddHeaderExchangedDocument sets
                // EffectiveSpecifiedPeriod to null, so this property only finds a value on
                // documents that carry that period, such as deserialized ones.
                return mDocument.HeaderExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.Item.dtGetDate();
            }
            set
            {
                mDocument.HeaderExchangedDocument.EffectiveSpecifiedPeriod.CompleteDateTime.Item.SetDate(value);
            }
        }

        /// <summary>
        /// Fälligkeitstermin 
        /// </summary>
        public DateTime DueDate
        {
            get
            {
                // The end date of the first billing period serves as due date; with no period the
                // getter returns MinValue, which lCreateOrder and lProcessZUGFeRDAccountingImport
                // replace with the invoice date.
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.BillingSpecifiedPeriod.Count > 0)
                    return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.BillingSpecifiedPeriod[0].CompleteDateTime.Item.dtGetDate();
                else
                    return DateTime.MinValue;
            }
            set
            {
                mFirstBillingSpecifiedPeriod.CompleteDateTime.Item.SetDate(value);
            }
        }

        /// <summary>
        /// Tatsächliches Lieferdatum
        /// </summary>
        public DateTime ActualDeliveryOccurrenceDate
        {
            get
            {
                // Only the first actual delivery event is read or written. The setter appends a
                // new DateTimeType when there is none and otherwise overwrites the first event's
                // date, so repeated sets through this property never grow the list beyond one
                // entry.
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent.Count > 0)
                    return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent[0].Item.dtGetDate();
                else
                    return DateTime.MinValue;
            }
            set
            {
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent.Count == 0)
                    mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent.Add(new DateTimeType(value));
                else
                    mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent[0].Item.SetDate(value);
            }
        }

        /// <summary>
        /// Berechnungswährung
        /// </summary>
        public string CurrUnit
        {
            get
            {
                // Reads and writes the invoice currency code directly. GrandTotalAmount and the
                // import methods compare amount currencyIDs against it, and
                // mAddApplicableSupplyChainTradeSettlement fills it from the order's CurrUnit.
                return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.InvoiceCurrencyCode.Value;
            }
            set
            {
                mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.InvoiceCurrencyCode.Value = value;
            }
        }

        /// <summary>
        /// Gesamtbetrag der Rechnung (inkl. Steuer)
        /// </summary>
        public decimal GrandTotalAmount
        {
            get
            {
                // Sums every GrandTotalAmount entry whose currencyID is null or equals CurrUnit
                // and skips the rest. Example: CurrUnit "EUR" with entries 119.00 EUR and 130.00
                // USD yields 119.00; entries 100 with null currency and 19 EUR yield 119. Without
                // a summation object or without the list, 0 is returned.
                decimal cRet = 0;
                string sCurr = this.CurrUnit;
                TradeSettlementMonetarySummationType summ = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation;
                if (summ != null && summ.GrandTotalAmount != null)
                {
                    foreach (AmountType amount in summ.GrandTotalAmount)
                    {
                        if (amount.currencyID == null || amount.currencyID == sCurr)
                            cRet += amount.Value;
                    }
                }
                return cRet;
            }
        }

        /// <summary>
        /// Standardkonstruktor
        /// </summary>
        public Document()
        {
            // Only creates an empty CrossIndustryDocumentType. The SalesOrder constructor chains
            // to this one, and its helpers write into nested objects without null checks, so they
            // depend on what this new object already contains.
            mDocument = new CrossIndustryDocumentType();
        }

        /// <summary>
        /// Konstruktor. Erstellt das XML für eine ZUGFeRD-Datei (Extended)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder">Auftrag</param>
        public Document(ClientInfo oClientInfo, SalesOrder oOrder) : this()
        {
            // Copies the order type's Fincancials value from tdSalesOrderTypes onto the order
            // object before anything else, because mAddMonetarySummation, mAddApplicableTradeTax,
            // mGetProductPosition and mGetTradeSettlementPaymentMeans read it: a value above zero
            // negates amounts and quantities, and a value below zero lets the payment means be
            // derived from the collection type.
            oOrder.oMember.set_Prop("Fincancials", DataMethods.glGetDBValue(oClientInfo, "Fincancials",
               "tdSalesOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient));
            // The helper order matters: the delivery section must be prepared before
            // mAddSupplyChainTradeAgreementType, whose referenced documents write the delivery
            // note into it, and mHandlePositions must run before
            // mAddApplicableSupplyChainTradeSettlement, because the monetary summation adds up the
            // line items and header allowance charges that the positions produced.
            mAddGuidelineSpecifiedDocumentContextParameter(oOrder.oMember);
            mAddHeaderExchangedDocument(oOrder.oMember);
            mAddApplicableSupplyChainTradeDelivery(oClientInfo, oOrder.oMember);
            mAddSupplyChainTradeAgreementType(oClientInfo, oOrder.oMember);
            mHandlePositions(oClientInfo, oOrder);
            mAddApplicableSupplyChainTradeSettlement(oClientInfo, oOrder);
        }

        /// <summary>
        /// Konstruktor zum Einlesen einer XML-Datei
        /// </summary>
        /// <param name="sFileName">Dateiname</param>
        public Document(string sFileName)
        {
            // This constructor does not chain to the default one; mDocument comes solely from
            // deserializing the file, and the reader is closed even if Deserialize throws.
            // mSerializer is created by its field initializer, so it exists whichever constructor
            // runs.
            using (System.IO.TextReader reader = new System.IO.StreamReader(sFileName))
            {
                mDocument = mSerializer.Deserialize(reader) as CrossIndustryDocumentType;
            }
        }

        /// <summary>
        /// Konstruktor zum Einlesen einer XML-Datei
        /// </summary>
        /// <param name="ms">MemoryStream mit dem Content</param>
        public Document(System.IO.MemoryStream ms)
        {
            // Deserializes from the stream's current position and leaves the stream open; the
            // caller keeps ownership of it.
            mDocument = mSerializer.Deserialize(ms) as CrossIndustryDocumentType;
        }

        /// <summary>
        /// Creates a Instance of the document
        /// </summary>
        /// <param name="sContent">Content</param>
        /// <param name="textEncoding">Encoding</param>
        public Document(string sContent, Encoding textEncoding)
        {
            // A null encoding falls back to UTF-8. The string is encoded to bytes and parsed from
            // a MemoryStream, so the chosen encoding decides how characters outside ASCII reach
            // the XML parser.
            if (textEncoding == null)
                textEncoding = Encoding.UTF8;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(textEncoding.GetBytes(sContent)))
            {
                mDocument = mSerializer.Deserialize(ms) as CrossIndustryDocumentType;
            }
        }

        /// <summary>
        /// Creates a Instance of the document
        /// </summary>
        /// <param name="asContent">Content</param>
        public Document(byte[] asContent)
        {
            // Works like the MemoryStream constructor, but owns the stream it wraps around the
            // byte array and disposes of it afterwards.
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(asContent))
                mDocument = mSerializer.Deserialize(ms) as CrossIndustryDocumentType;
        }

        /// <summary>
        /// Schreibt das Document in eine XML-Datei
        /// </summary>
        /// <param name="sFileName">Dateiname</param>
        public bool bWrite(string sFileName)
        {
            // Creates or overwrites the file using StreamWriter's default UTF-8 encoding and the
            // fixed prefixes. It returns true whenever no exception escapes, so I/O or
            // serialization errors reach the caller as exceptions, not as false.
            using (System.IO.TextWriter writer = new System.IO.StreamWriter(sFileName))
            {
                mSerializer.Serialize(writer, mDocument, XmlSerializerNamespaces);
            }
            return true;
        }

        /// <summary>
        /// Holt den Content inkl. Byte Order Mark mit Encoding.UTF8
        /// </summary>
        /// <returns></returns>
        public string sGetContent()
        {
            // Serializes into memory through an XmlTextWriter with UTF-8 and indented formatting,
            // then decodes the collected bytes back into a string.
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                using (System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(ms, Encoding.UTF8))
                {
                    writer.Formatting = System.Xml.Formatting.Indented;
                    mSerializer.Serialize(writer, mDocument, XmlSerializerNamespaces);
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// holt alle TradePartyIDs die im SellerTradeParty stehen, pures "Entscheidungsmerkmal"
        /// </summary>
        /// <returns></returns>
        public List<string> GetSellerTradePartyIds()
        {
            // Builds the list on the first call and caches it in mSupplierIds, so later changes to
            // mDocument are not reflected. It collects every non-empty seller ID across all
            // agreements in document order, duplicates included, and yields an empty list when
            // there are none.
            if (mSupplierIds == null)
            {
                mSupplierIds = new List<string>();
                foreach (SupplyChainTradeAgreementType sc in mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement)
                {                    
                    // A null ID list is skipped, but SellerTradeParty itself is used without a
                    // check, so each agreement must carry one.
                    if (sc.SellerTradeParty.ID != null)
                    {
                        foreach (IDType id in sc.SellerTradeParty.ID)
                        {
                            if(!string.IsNullOrEmpty(id.Value))
                                mSupplierIds.Add(id.Value);
                        }
                    }
                }
            }
            return mSupplierIds;
        }

        /// <summary>
        /// holt alle TradePartyIDs die im BuyerTradeParty stehen, pures "Entscheidungsmerkmal"
        /// </summary>
        /// <returns></returns>
        public List<string> GetBuyerTradePartyIds()
        {
            // Same caching and filtering as GetSellerTradePartyIds, but for buyer IDs.
            // lGetCustomerId tries them against customer numbers, and lGetSupplierId also tries
            // them against supplier reference numbers.
            if (mCustomerIds == null)
            {
                mCustomerIds = new List<string>();
                foreach (SupplyChainTradeAgreementType sc in mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement)
                {
                    if (sc.BuyerTradeParty.ID != null)
                    {
                        foreach (IDType id in sc.BuyerTradeParty.ID)
                        {
                            if (!string.IsNullOrEmpty(id.Value))
                                mCustomerIds.Add(id.Value);
                        }
                    }
                }
            }
            return mCustomerIds;
        }

        /// <summary>
        /// holt alle TradePartyNames die im SellerTradeParty stehen, pures "Entscheidungsmerkmal"
        /// </summary>
        /// <returns></returns>
        public List<string> GetSellerTradePartyNames()
        {
            if (mSupplierNames == null)
            {
                mSupplierNames = new List<string>();
                foreach (SupplyChainTradeAgreementType sc in mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement)
                {
                    // Each agreement contributes at most one name and empty names are left out,
                    // but Name must be non-null on every seller party.
                    if (!string.IsNullOrEmpty(sc.SellerTradeParty.Name.Value))
                        mSupplierNames.Add(sc.SellerTradeParty.Name.Value);
                }
            }
            return mSupplierNames;
        }

        /// <summary>
        /// holt alle TradePartyNames die im BuyerTradeParty stehen, pures "Entscheidungsmerkmal"
        /// </summary>
        /// <returns></returns>
        internal List<string> GetBuyerTradePartyNames()
        {
            // Same as the seller variant, but for buyer names, cached in mCustomerNames;
            // lGetCustomerId matches these names against Name1 of customer addresses.
            if (mCustomerNames == null)
            {
                mCustomerNames = new List<string>();
                foreach (SupplyChainTradeAgreementType sc in mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement)
                {
                    if (!string.IsNullOrEmpty(sc.BuyerTradeParty.Name.Value))
                        mCustomerNames.Add(sc.BuyerTradeParty.Name.Value);
                }
            }
            return mCustomerNames;
        }

        /// <summary>
        /// Holt die SellerTradeParty
        /// </summary>
        /// <returns></returns>
        internal TradePartyType GetSellerTradeParty()
        {
            // Returns the seller of the first agreement only. With no agreement list or an empty
            // one it returns a fresh TradePartyType that is not added to the document, so changes
            // to it are lost; lGetSupplierId reads SpecifiedTaxRegistration from the result
            // without a null check.
            if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement != null)
            {
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count > 0)
                    return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0].SellerTradeParty;
            }
            return new TradePartyType();
        }

        /// <summary>
        /// Holt die BuyerTradeParty
        /// </summary>
        /// <returns></returns>
        internal TradePartyType GetBuyerTradeParty()
        {
            if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement != null)
            {
                if (mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count > 0)
                    return mDocument.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0].BuyerTradeParty;
            }
            return new TradePartyType();
        }

        /// <summary>
        /// Schreibt das NamespaceSchema
        /// </summary>
        private void mAddGuidelineSpecifiedDocumentContextParameter(DynamicObject oMember)
        {
            // Format Guideline
            this.CrossIndustryDocumentType.SpecifiedExchangedDocumentContext.GuidelineSpecifiedDocumentContextParameter.Add(
                new DocumentContextParameterType(sDocumentContextParameterType));

            // A non-blank ReferenceText of the order becomes the business process parameter;
            // lCreateOrder copies the first such parameter back into ReferenceText, so the value
            // survives an export and re-import.
            string sBusinessType = oMember.get_sProp("ReferenceText", "");
            if(!string.IsNullOrWhiteSpace(sBusinessType))
                this.CrossIndustryDocumentType.SpecifiedExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.Add(
                    new DocumentContextParameterType(sBusinessType));
        }

        /// <summary>
        /// Schreibt den Header
        /// </summary>
        /// <param name="oMember"></param>
        private void mAddHeaderExchangedDocument(DynamicObject oMember)
        {
            // BuchungsDatum oder Rechnungsdatum verwenden
            DateTime dt = oMember.get_dtProp("OrderDate", new DateTime(0));
            // new DateTime(0) equals DateTime.MinValue, so an unset OrderDate falls back to
            // BookingDate; if both are unset, the header gets MinValue.
            if (dt == DateTime.MinValue)
                dt = oMember.get_dtProp("BookingDate", new DateTime(0));

            ExchangedDocumentType head = this.CrossIndustryDocumentType.HeaderExchangedDocument;
            // rechnungsnummer / auftragsnummer
            head.ID.Value = oMember.get_sProp("OrderNumber", "");                   
            head.Name.Add(new TextType(oMember.get_sProp("OrderTypeDesc", "")));
            // The type code depends only on OrderType, not on the Fincancials value set in the
            // constructor, so a document whose amounts are negated can still carry code 380.
            if (oMember.get_lProp("OrderType", 0) == 24)
            {
                head.TypeCode.Value = "84"; // 'Correction to an invoice'                
            }
            else
            {
                head.TypeCode.Value = "380"; // 'Commercial Invoice'                
            }
            head.IssueDateTime.Item.SetDate(dt);
            // The order's Language is mapped by ZUGFeRDHelper.sGetZUGFeRDLanguage; lCreateOrder
            // applies sConvertZUGFeRDLanguage to the first LanguageID when reading it back.
            head.LanguageID.Add(new IDType(ZUGFeRDHelper.sGetZUGFeRDLanguage(oMember.get_sProp("Language", ""))));
            // Header and footer texts become separate notes, header first; empty texts add
            // nothing, so IncludedNote gets zero, one or two notes from here.
            if (oMember.get_sProp("HeaderText", "").bIsNotNullOrEmpty())
            {
                NoteType note = new NoteType(oMember.get_sProp("HeaderText", ""));
                head.IncludedNote.Add(note);
            }
            if (oMember.get_sProp("FooterText", "").bIsNotNullOrEmpty())
            {
                NoteType note = new NoteType(oMember.get_sProp("FooterText", ""));
                head.IncludedNote.Add(note);
            }
            // XmlSerializer does not write null reference members, so clearing CopyIndicator and
            // EffectiveSpecifiedPeriod removes those elements from the output; CompleteDate then
            // has no period to read on such a document.
            head.CopyIndicator = null;
            head.EffectiveSpecifiedPeriod = null;
        }

        /// <summary>
        /// Schreibt die ApplicableSupplyChainTradeDelivery
        /// </summary>
        /// <param name="oMember">Invoice object</param>        
        private void mAddApplicableSupplyChainTradeDelivery(ClientInfo oClientInfo, DynamicObject oMember)
        {
            SupplyChainTradeDeliveryType deliveryType = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery;
            // The ship-to party is filled from the SA-prefixed order fields, or removed when there
            // is no SA name.
            mSetShipToTradeParty(oClientInfo, deliveryType, oMember);
            // UltimateShipToTradeParty und ShipToTradeParty müssen sich unterscheiden, aber von mir sind Sie meist gleich => daher überspringen
            deliveryType.UltimateShipToTradeParty = null;

            // One actual delivery event is written only for a set DeliveryDate; since new
            // DateTime(0) equals MinValue, an unset date leaves the list empty.
            DateTime dt3 = oMember.get_dtProp("DeliveryDate", new DateTime(0));
            if(dt3>DateTime.MinValue)
                deliveryType.ActualDeliverySupplyChainEvent.Add(new DateTimeType(dt3));
            // These elements are nulled so that they are not serialized.
            // DeliveryNoteReferencedDocument stays, because mAddReferencedDocuments fills it later
            // or removes it when it got no date.
            deliveryType.BilledQuantity = null;
            deliveryType.PackageQuantity = null;
            deliveryType.ChargeFreeQuantity = null;
            deliveryType.ShipFromTradeParty = null;
            deliveryType.DespatchAdviceReferencedDocument = null;
        }

        /// <summary>
        /// Schreibt den SupplyChainTradeTransactionType
        /// </summary>
        /// <param name="oMember">Invoice object</param>
        private void mAddSupplyChainTradeAgreementType(ClientInfo oClientInfo, DynamicObject oMember)
        {
            // A new agreement is built completely and appended once: the seller comes from the
            // division's general properties, and the buyer from the order's own customer fields.
            SupplyChainTradeAgreementType agreementType = new SupplyChainTradeAgreementType();
            TradePartyType seller = agreementType.SellerTradeParty;
            int lDivisionNr = oMember.get_lProp("DivisionNr", 0); // Division.ID, 0=Default-Firma; 1=1. Firma
            int lCustomer = oMember.get_lProp("CustomerID", 0);
            mSetTradePartyFromGeneralProperties(oClientInfo, seller, lDivisionNr);
            // The seller ID is the ReferenceNumber stored on the ordering customer's tdCustomers
            // row; an empty value adds no ID, so the seller may end up without one.
            string reference = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber",
                "tdCustomers", "CustomerID=" + lCustomer.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!string.IsNullOrEmpty(reference))
            {
                seller.ID.Add(new IDType(reference));
            }

            TradePartyType buyer = agreementType.BuyerTradeParty;
            // The buyer's GlobalID is the DUNSNumber of the customer's address, written with
            // scheme "0060"; it is only added when the lookup returns a non-empty string.
            string globalID = DataMethods.gsGetDBValue(oClientInfo,
                "a.DUNSNumber", "tdAddresses a INNER JOIN tdCustomers c ON a.AddressID=c.AddressID", "c.CustomerID=" + lCustomer.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!string.IsNullOrEmpty(globalID))
                buyer.GlobalID.Add(new IDType(globalID, "0060"));
            // An empty prefix makes mSetTradePartyAddress take the order's CustomerNumber as ID
            // and add the order contact, unlike the SA and PA callers. The buyer's VAT number is
            // then registered under scheme VA when present.
            mSetTradePartyAddress(oClientInfo, buyer, oMember, string.Empty);
            mAddSpecifiedTaxRegistration(buyer, oMember.get_sProp("VATNumber", ""), ZUGFeRDEnums.wfTaxCodes.VA);

            agreementType.ApplicableTradeDeliveryTerms = null;
            agreementType.ProductEndUserTradeParty = null;
            // The agreement is appended, so a second call would add another one; every reader that
            // indexes [0] would still see the first.
            this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Add(agreementType);

            // adds Reference-Documents
            mAddReferencedDocuments(oClientInfo, this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery, agreementType, oMember);
        }

        /// <summary>
        /// Fills the agreement's buyer order, contract and additional references, and the
        /// delivery's delivery note, from the parent reference orders of the current order; it also
        /// sets the buyer reference. The rows come from ZUGFeRDHelper.getParentReferenceOrders and
        /// are processed in recordset order.
        /// </summary>
        private static void mAddReferencedDocuments(ClientInfo oClientInfo, SupplyChainTradeDeliveryType oSupplyChainTradeDelivery,
             SupplyChainTradeAgreementType oSupplyChainTradeAgreement, DynamicObject oMember)
        {
            // Es dürfen für den Lieferschein, Lieferbestätigung und Bestellung nur unter ZUGFeRD angebene Codes verwendet werden.
            // (Sonst Error: unzulässiger "Referenzdokumenten-Typcode")
            Recordset rs = ZUGFeRDHelper.getParentReferenceOrders(oClientInfo, oMember.get_lProp("OrderID", 0), ZUGFeRDEnums.wfOrderType.Sales);
            // Only the first delivery note row becomes DeliveryNoteReferencedDocument, because
            // that element holds a single document; every further delivery note goes to
            // AdditionalReferencedDocument with code AAJ.
            bool bFirst = true;
            DateTime dt1 = oMember.get_dtProp("ReferenceDate", new DateTime(0));
            string sMemberReferenceOrderNumber = oMember.get_sProp("ReferenceOrderNumber", "");
            // The order's own ReferenceOrderNumber is added as buyer order reference only when
            // both the number and ReferenceDate are set. It is added before any Order rows from
            // the recordset, so BuyerOrderDate reads this date first.
            if(!string.IsNullOrWhiteSpace(sMemberReferenceOrderNumber)
                && dt1 > DateTime.MinValue)
            {
                // Kundenauftrag
                oSupplyChainTradeAgreement.BuyerOrderReferencedDocument.Add(new ReferencedDocumentType(sMemberReferenceOrderNumber, dt1));
            }

            // gepflegt bei Division "Allgemein"
            string sBuyerReference = oMember.get_sProp("BuyerReference", "");
            // BuyerReference is resolved in three steps: the order's own value, then the invoice
            // recipient customer (only when InvoiceTo is positive), then the ordering customer;
            // the first non-blank value wins. Example: blank on the order, InvoiceTo 0, and a
            // value on the ordering customer's row leads to the customer's value.
            if (string.IsNullOrWhiteSpace(sBuyerReference))
            {
                int lInvoiceTo = oMember.get_lProp("InvoiceTo", 0);
                if(lInvoiceTo > 0)
                {
                    sBuyerReference = DataMethods.gsGetDBValue(oClientInfo,
                        "BuyerReference", "tdCustomers", "CustomerID=" + lInvoiceTo.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
            }
            if(string.IsNullOrWhiteSpace(sBuyerReference))
            { 
                sBuyerReference = DataMethods.gsGetDBValue(oClientInfo,
                    "BuyerReference", "tdCustomers", "CustomerID=" + oMember.get_lProp("CustomerID", 0).ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            if(!string.IsNullOrWhiteSpace(sBuyerReference))
            {
                oSupplyChainTradeAgreement.BuyerReference.Add(new TextType(sBuyerReference));
            }

            while (!rs.EOF)
            {
                DateTime dt = rs.get_Item("OrderDate").dtValue;
                // Rows whose OrderDate is MinValue are skipped whatever their type, so every
                // reference written here carries a date.
                if (dt > DateTime.MinValue)
                {
                    int lOrderType = rs.get_Item("OrderType").lValue;
                    string s = rs.get_Item("OrderNumber").sValue;
                    switch (lOrderType)
                    {
                        case (int)DocumentManager.wfEnumOrderType.Order:
                            oSupplyChainTradeAgreement.BuyerOrderReferencedDocument.Add(
                                new ReferencedDocumentType(s, dt, ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAA));
                            break;
                        case (int)DocumentManager.wfEnumOrderType.DeliveryNote:
                            // für Rechnung mit DeliveryNote (Lieferschein)
                            if (bFirst)
                            {
                                oSupplyChainTradeDelivery.DeliveryNoteReferencedDocument = new ReferencedDocumentType(s, dt);
                                bFirst = false;
                            }
                            else
                                oSupplyChainTradeAgreement.AdditionalReferencedDocument.Add(
                                    new ReferencedDocumentType(s, dt, ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAJ));
                            break;
                        case (int)DocumentManager.wfEnumOrderType.ContractCustomer:
                            oSupplyChainTradeAgreement.ContractReferencedDocument.Add(new ReferencedDocumentType(s, dt));
                            break;
                        default:
                            // Any other order type is mapped through
                            // ZUGFeRDHelper.ReferenceTypeCode; types that map to Undefined are
                            // dropped instead of being written with a code outside the allowed
                            // list.
                            ZUGFeRDHelper.ReferenceTypeCode eReferenceTypeCode = new ZUGFeRDHelper.ReferenceTypeCode(lOrderType, ZUGFeRDEnums.wfOrderType.Sales);
                            if (eReferenceTypeCode.wfCode != ZUGFeRDEnums.wfReferencedDocumentTypeCode.Undefined)
                                oSupplyChainTradeAgreement.AdditionalReferencedDocument.Add(
                                    new ReferencedDocumentType(s, dt, eReferenceTypeCode.wfCode));
                            break;
                    }                    
                }
                rs.MoveNext();
            }
            // The delivery note object is kept only if a delivery note row filled its
            // IssueDateTime; otherwise it is set to null so that no empty element is serialized.
            // The check reads the object itself, so it must not be null when the method starts.
            if (string.IsNullOrEmpty(oSupplyChainTradeDelivery.DeliveryNoteReferencedDocument.IssueDateTime))
                oSupplyChainTradeDelivery.DeliveryNoteReferencedDocument = null;
        }

        /// <summary>
        /// Adds a registration only for a non-empty number; the scheme is the enum member's name as
        /// text, e.g. wfTaxCodes.VA becomes "VA", which the switch in lGetSupplierId matches when
        /// reading documents back.
        /// </summary>
        private static void mAddSpecifiedTaxRegistration(TradePartyType oTradeParty, string sTaxNumber , ZUGFeRDEnums.wfTaxCodes wfTaxCode)
        {
            if (!string.IsNullOrEmpty(sTaxNumber))
                oTradeParty.SpecifiedTaxRegistration.Add(
                    new TaxRegistrationType(sTaxNumber, wfTaxCode.ToString()));
        }

        /// <summary>
        /// Setzt die komplette ShipToTradeParty
        /// </summary>
        /// <param name="oSupplyChainTradeDelivery"></param>
        /// <param name="oMember"></param>
        private static void mSetShipToTradeParty(ClientInfo oClientInfo, SupplyChainTradeDeliveryType oSupplyChainTradeDelivery, DynamicObject oMember)
        {
            // Logik ist die gleiche, wie bei einer Lieferadresse beim Auftrag
            string sName = ZUGFeRDHelper.sGetName(oMember.get_sProp("SAName1", ""), oMember.get_sProp("SAName2", ""));
            // SAName1 and SAName2 are combined by ZUGFeRDHelper.sGetName; if the result is empty,
            // the whole ship-to party is removed, so a delivery address without a name is not
            // exported even when its street or city are filled.
            if (!string.IsNullOrEmpty(sName))
            {
                // ShipToTradeParty immer erzeugen, falls Name vorhanden               
                TradePartyType tradeParty = oSupplyChainTradeDelivery.ShipToTradeParty;
                mSetTradePartyAddress(oClientInfo, tradeParty, oMember, "SA");
            }
            else
            {
                oSupplyChainTradeDelivery.ShipToTradeParty = null;
            }
        }

        /// <summary>
        /// Setzt die komplette UltimateShipToTradeParty
        /// </summary>
        private static void mSetUltimateShipToTradeParty(ClientInfo oClientInfo, SupplyChainTradeDeliveryType oSupplyChainTradeDelivery, DynamicObject oMember)
        {
            // Fills the existing UltimateShipToTradeParty from the PA-prefixed fields, with the
            // InvoiceTo customer's number as ID.
            TradePartyType tradeParty = oSupplyChainTradeDelivery.UltimateShipToTradeParty;
            mSetTradePartyAddress(oClientInfo, tradeParty, oMember, "PA");
        }

        /// <summary>
        /// Fügt ein TradeContactType ein
        /// </summary>
        /// <param name="oTradeContact"></param>
        /// <param name="sContactName"></param>
        /// <param name="sDepartmentName"></param>
        /// <param name="sEMail"></param>
        /// <param name="sPhoneNr"></param>
        /// <param name="sFaxNr"></param>
        /// <returns>wurde hinzugefügt?</returns>
        private static bool mbAddTradeContactType(List<TradeContactType> oTradeContact, string sContactName, string sDepartmentName, string sEMail,
            string sPhoneNr, string sFaxNr)
        {
            bool bRet = false;
            // A contact is created only when at least one argument is non-empty. Every field that
            // is then written sets bRet, so the method returns false only when all five arguments
            // are empty.
            if (!string.IsNullOrEmpty(sContactName) || !string.IsNullOrEmpty(sDepartmentName) || !string.IsNullOrEmpty(sEMail) || !string.IsNullOrEmpty(sPhoneNr) || !string.IsNullOrEmpty(sFaxNr))
            {
                TradeContactType contact = new TradeContactType();
                if (!string.IsNullOrEmpty(sContactName))
                {
                    contact.PersonName = new TextType(sContactName);                         
                    bRet = true;
                }
                else
                    contact.PersonName = null;

                // The department is written only when there is no person name, so a contact never
                // carries both. Example: ("", "Sales", …) writes DepartmentName, while ("Name",
                // "Sales", …) writes only PersonName.
                if (!string.IsNullOrEmpty(sDepartmentName) && string.IsNullOrEmpty(sContactName))
                {
                    contact.DepartmentName = new TextType(sDepartmentName);
                    bRet = true;
                }
                else
                    contact.DepartmentName = null;

                if (!string.IsNullOrEmpty(sEMail))
                {                                       
                    // The e-mail goes into URIID and CompleteNumber is nulled so that only the
                    // address is serialized; each empty field nulls its element, so the contact
                    // lists only what was given.
                    contact.EmailURIUniversalCommunication.URIID.Value = sEMail;
                    contact.EmailURIUniversalCommunication.CompleteNumber = null;
                    bRet = true;
                }
                else
                    contact.EmailURIUniversalCommunication = null;

                if (!string.IsNullOrEmpty(sPhoneNr))
                {
                    contact.TelephoneUniversalCommunication.Add(new UniversalCommunicationType(sPhoneNr));
                    bRet = true;
                }
                else
                    contact.TelephoneUniversalCommunication = null;

                if (!string.IsNullOrEmpty(sFaxNr))
                {
                    contact.FaxUniversalCommunication.Add(new UniversalCommunicationType(sFaxNr));
                    bRet = true;
                }
                else
                    contact.FaxUniversalCommunication = null;

                if (bRet)
                {
                    oTradeContact.Add(contact);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Füllt das Seller-Tradeparty mit den GeneralProperties
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="oTradeParty">TradeParty-Objekt</param>
        /// <param name="lDivisionNr">ID der Division</param>
        private static void mSetTradePartyFromGeneralProperties(ClientInfo oClientInfo, TradePartyType oTradeParty, int lDivisionNr)
        {
            // Each seller field is taken from the order's division first and from the default
            // properties (division 0) when the division's value is empty. Example: a division
            // without a street falls back to the street stored for division 0.
            DynamicObject oDivision = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, lDivisionNr);
            DynamicObject oProp = ZUGFeRDHelper.getMainGeneralProperties(oClientInfo, 0);

            // TaxNumber und EUVATNumber bei der Division?
            string taxNumber = DataMethods.gsGetDBValue(oClientInfo, "TaxNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Tax number and EU VAT number come from the tdDivisions row, not from the division
            // properties object, with the same fallback to division 0's properties.
            if (string.IsNullOrEmpty(taxNumber))
                taxNumber = oProp.get_sProp("TaxNumber", "");

            string euVatNumber = DataMethods.gsGetDBValue(oClientInfo, "EUVATNumber", "tdDivisions", "DivisionID=" + lDivisionNr.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (string.IsNullOrEmpty(euVatNumber))
                euVatNumber = oProp.get_sProp("EUVATNumber", "");

            string sStreet = oDivision.get_sProp("Street", "");
            if (string.IsNullOrEmpty(sStreet))
                sStreet = oProp.get_sProp("Street", "");
            string sCity = oDivision.get_sProp("City", "");
            if (string.IsNullOrEmpty(sCity))
                sCity = oProp.get_sProp("City", "");
            string sPostalCode = oDivision.get_sProp("PostalCode", "");
            if (string.IsNullOrEmpty(sPostalCode))
                sPostalCode = oProp.get_sProp("PostalCode", "");
            // The DUNS number is read only from the default properties, so every division shares
            // the same GlobalID.
            string sGlobalID = oProp.get_sProp("DUNSNumber", "");
            if( !string.IsNullOrEmpty(sGlobalID) )
                oTradeParty.GlobalID.Add(new IDType(sGlobalID, "0060"));
            // DatabaseDesc becomes the seller name and is also passed below as department name,
            // since no person name is given; the contact is added only when this name, the e-mail,
            // the phone or the fax is non-empty.
            string sName = oDivision.get_sProp("DatabaseDesc", "");
            if (string.IsNullOrEmpty(sName))
                sName = oProp.get_sProp("DatabaseDesc", "");
            oTradeParty.Name.Value = sName;
            string sMail = oDivision.get_sProp("EMail", "");
            if (string.IsNullOrEmpty(sMail))
                sMail = oProp.get_sProp("EMail", "");
            string sPhoneNr = oDivision.get_sProp("PhoneNr", "");
            if (string.IsNullOrEmpty(sPhoneNr))
                sPhoneNr = oProp.get_sProp("PhoneNr", "");
            string sFaxNr = oDivision.get_sProp("FaxNr", "");
            if (string.IsNullOrEmpty(sFaxNr))
                sFaxNr = oProp.get_sProp("FaxNr", "");
            string sCountry = oDivision.get_sProp("Country", "");
            if (string.IsNullOrEmpty(sCountry))
                sCountry = oProp.get_sProp("Country", "");

            mbAddTradeContactType(oTradeParty.DefinedTradeContact, string.Empty, sName, sMail, sPhoneNr, sFaxNr);
            TradeAddressType address = oTradeParty.PostalTradeAddress;
            address.CityName.Value = sCity;
            // An empty country removes CountryID, but city and street are written even when empty,
            // and the postal code is added in any case, so an empty postal code still produces an
            // entry.
            if (sCountry.bIsNullOrEmpty())
                address.CountryID = null;
            else
                address.CountryID.Value = sCountry;
            address.LineOne.Value = sStreet;
            address.LineTwo = null;
            address.PostcodeCode.Add(new CodeType(sPostalCode));

            // The VAT registration (VA) is added before the tax number (FC); each is skipped when
            // empty.
            mAddSpecifiedTaxRegistration(oTradeParty, euVatNumber, ZUGFeRDEnums.wfTaxCodes.VA);
            mAddSpecifiedTaxRegistration(oTradeParty, taxNumber, ZUGFeRDEnums.wfTaxCodes.FC);
        }

        /// <summary>
        /// Setzt die Pos.-Addresse der TradeParty inkl. Street2
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oTradeParty"></param>
        /// <param name="oMember"></param>
        /// <param name="sPrefix"></param>
        private static void mSetTradePartyAddress(ClientInfo oClientInfo, TradePartyType oTradeParty, DynamicObject oMember, string sPrefix)
        {
            // A null prefix is treated like the empty one used for the buyer. The prefix is put in
            // front of every field name below, e.g. "SA" reads SAName1, SACity and SAStreet2.
            if (sPrefix == null)
                sPrefix = string.Empty;

            string sCustomerNumber = null;
            // The ID depends on the prefix: PA uses the CustomerNumber of the InvoiceTo customer
            // (none when InvoiceTo is 0), SA never gets an ID, and any other prefix uses the
            // order's CustomerNumber. Without a number, the whole ID list is nulled.
            switch (sPrefix)
            {
                case "PA":
                    int lCustomer = oMember.get_lProp("InvoiceTo", 0);
                    if(lCustomer != 0)
                        sCustomerNumber = DataMethods.gsGetDBValue(oClientInfo, "CustomerNumber", 
                        "tdCustomers", "CustomerID=" + lCustomer.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    break;
                case "SA":
                    break;
                default:
                    sCustomerNumber = oMember.get_sProp("CustomerNumber", "");
                    break;
            }

            if (string.IsNullOrEmpty(sCustomerNumber))
                oTradeParty.ID = null;
            else
                oTradeParty.ID.Add(new IDType(sCustomerNumber));

            // An empty name leaves the party's existing Name untouched rather than clearing it.
            string sName = ZUGFeRDHelper.sGetName(oMember.get_sProp(sPrefix + "Name1", ""), oMember.get_sProp(sPrefix + "Name2", ""));
            if (!string.IsNullOrEmpty(sName))
            {
                oTradeParty.Name.Value = sName;
            }

            // Only the unprefixed (buyer) party gets a contact, and only when the order's
            // ContactID resolves to a contact with a name.
            if (string.IsNullOrEmpty(sPrefix))
            {
                int lContact = oMember.get_lProp("ContactID", 0);
                if (lContact != 0)
                {
                    ZUGFeRDHelper.TradeContact tradeContact = new ZUGFeRDHelper.TradeContact(oClientInfo,lContact);
                    if (tradeContact.ContactName.bIsNotNullOrEmpty())               
                    {
                        mbAddTradeContactType(oTradeParty.DefinedTradeContact, tradeContact.ContactName,
                            tradeContact.Department, tradeContact.EMail, tradeContact.PhoneNr, tradeContact.FaxNr);
                    }
                }
            }

            // Each address field is written when non-empty and nulled otherwise, so a missing
            // value drops its element instead of serializing an empty one; LineTwo carries
            // Street2.
            TradeAddressType address = oTradeParty.PostalTradeAddress;
            string sValue = oMember.get_sProp(sPrefix + "City", "");
            if (string.IsNullOrEmpty(sValue))
                address.CityName = null;
            else
                address.CityName.Value = sValue;
            sValue = oMember.get_sProp(sPrefix + "Country", "");
            if (string.IsNullOrEmpty(sValue))
                address.CountryID = null;
            else
                address.CountryID.Value = sValue;
            sValue = oMember.get_sProp(sPrefix + "Street", "");
            if (string.IsNullOrEmpty(sValue))
                address.LineOne = null;
            else
                address.LineOne.Value = sValue;
            sValue = oMember.get_sProp(sPrefix + "Street2", "");
            if (string.IsNullOrEmpty(sValue))
                address.LineTwo = null;
            else
                address.LineTwo.Value = sValue;
            sValue = oMember.get_sProp(sPrefix + "PostalCode", "");
            if (string.IsNullOrEmpty(sValue))
                address.PostcodeCode = null;
            else
                address.PostcodeCode.Add(new CodeType(sValue));
        }

        /// <summary>
        /// Schreibt den SupplyChainTradeSettlementType
        /// </summary>
        /// <param name="oOrder">Auftrag</param>
        private void mAddApplicableSupplyChainTradeSettlement(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            // The settlement is filled in this order: currency, invoicee from the PA fields,
            // payment means, tax breakdown, payment terms, then totals. summ is built once from
            // the order and passed to both the tax breakdown and the totals.
            DynamicObject oOrderMember = oOrder.oMember;
            string sCurrUnit = oOrderMember.get_sProp("CurrUnit", "");
            ZUGFeRDHelper.OrderMonetarySummation summ = new ZUGFeRDHelper.OrderMonetarySummation(oOrder);

            // ApplicableSupplyChainTradeSettlement
            SupplyChainTradeSettlementType settlement = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement;
            // Währung
            settlement.InvoiceCurrencyCode.Value = sCurrUnit;            
            // Rechnungsempfänger
            mSetTradePartyAddress(oClientInfo, settlement.InvoiceeTradeParty, oOrder.oMember, "PA");

            // Zahlart
            settlement.SpecifiedTradeSettlementPaymentMeans.Add(mGetTradeSettlementPaymentMeans(oClientInfo,oOrder));            
            // steuerliche Zuordnung für die Zeilen         
            mAddApplicableTradeTax(oClientInfo, settlement.ApplicableTradeTax, oOrder, summ);
            // zahlung bis zu folg. datum DueDate
            mAddSpecifiedTradePaymentTerms(oClientInfo,oOrder);
            // Summen
            mAddMonetarySummation(oClientInfo, this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction,oOrder,summ);
        }

		/// <summary>
		/// Schreibt den SpecifiedTradeSettlementMonetarySummation / Gesamtsummen)
		/// Enthält die Summenfelder. Vollständige Summenfelder enthalten: LineTotalAmount, ChargeTotalAmount, 
		/// AllowanceTotalAmount, TaxBasisTotalAmount, TaxTotalAmount, DuePayableAmount
		/// </summary>
		/// <param name="oOrder">Auftrag</param>
		private static void mAddMonetarySummation(ClientInfo oClientInfo,SupplyChainTradeTransactionType oSupplyChainTradeTransaction, SalesOrder oOrder,ZUGFeRDHelper.OrderMonetarySummation oOrderMonetarySummation)
		{
            // The header totals come from the order (OrderSumGross, TaxSum), while the line,
            // charge and allowance totals are summed from what mHandlePositions already wrote into
            // the document.
            DynamicObject oOrderMember = oOrder.oMember;

            string sCurrUnit = oOrderMember.get_sProp("CurrUnit", "");
            decimal cOrderSumGross = oOrderMember.get_cProp("OrderSumGross", decimal.Zero);
            decimal cTaxSum= oOrderMember.get_cProp("TaxSum", decimal.Zero);
            // bei Korrekturbelegen immer in negativem Vorzeichen ausweisen
            if (oOrderMember.get_lProp("Fincancials", 0) > 0)
            {
                cTaxSum = -cTaxSum;
                cOrderSumGross = -cOrderSumGross;
            }
            // The net total is derived after any sign change. Example: gross 119.00 and tax 19.00
            // give net 100.00; with Fincancials > 0 they become gross -119.00, tax -19.00 and net
            // -100.00.
            decimal cOrderSumNet = cOrderSumGross - cTaxSum;

			// SummenChargeType und SUmmeAllowanceType holen  von den einzelnen Positionen
			decimal cPosSumNet = 0.0m;
			decimal cPosChargeSum = 0.0m;
			decimal cPosAllowanceSum = 0.0m;

			// Line items without a summation are skipped; every LineTotalAmount of the others is
			// added regardless of its currencyID.
			foreach(SupplyChainTradeLineItemType pos in oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
			{
                if(pos.SpecifiedSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation == null)
                    continue;
                foreach (AmountType lineTotalAmount in pos.SpecifiedSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation.LineTotalAmount)
                    cPosSumNet += lineTotalAmount.Value;
			}

			// Charges and allowances come from the header SpecifiedTradeAllowanceCharge list,
			// which holds the Sum positions added by mHandlePositions, and are split by
			// ChargeIndicator.
			foreach(TradeAllowanceChargeType trade in oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeAllowanceCharge)
			{
				if(trade.ChargeIndicator.Item)
                {
                    foreach(AmountType amount in trade.ActualAmount)
					    cPosChargeSum += amount.Value;
                }
				else
                {
                    foreach (AmountType amount in trade.ActualAmount)
						cPosAllowanceSum += amount.Value;
                }
			}
			// The sums can be negative depending on the signs mGetSumPosition wrote, so both
			// totals are reported as absolute values. Example: allowance amounts -5.00 and -2.50
			// give AllowanceTotalAmount 7.50.
			cPosChargeSum = System.Math.Abs(cPosChargeSum);
			cPosAllowanceSum = System.Math.Abs(cPosAllowanceSum);

			// Wert der Einzelpositionen
			TradeSettlementMonetarySummationType summ = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation;
			summ.LineTotalAmount.Add(new AmountType(cPosSumNet, sCurrUnit));

            // Die einzelnen Gesamtbeträge für Zu-/Rabatte  ZU = 'T' / RA = 'F'
            summ.ChargeTotalAmount.Add(new AmountType(cPosChargeSum, sCurrUnit));
            summ.AllowanceTotalAmount.Add(new AmountType(cPosAllowanceSum, sCurrUnit));

			// try adding VAT
			summ.TaxBasisTotalAmount.Add(new AmountType(cOrderSumNet, sCurrUnit));
			// GrandTotalAmount holds the gross total after any sign change; DuePayableAmount
			// repeats it, because TotalPrepaidAmount is always 0.
			summ.GrandTotalAmount.Add(new AmountType(cOrderSumGross, sCurrUnit));
			summ.TaxTotalAmount.Add(new AmountType(cTaxSum, sCurrUnit));

			// all prepaid amount
			summ.TotalPrepaidAmount.Add(new AmountType(System.Convert.ToDecimal(0.00), sCurrUnit));

			summ.DuePayableAmount.Add(new AmountType(cOrderSumGross, sCurrUnit));
		}

        /// <summary>
        /// Schreibt den ApplicableTradeTax
        /// </summary>
        /// <param name="oTradeTaxTypes">TradeTax-Objekt</param>
        private static void mAddApplicableTradeTax(ClientInfo oClientInfo, List<TradeTaxType> oTradeTaxTypes, SalesOrder oOrder, ZUGFeRDHelper.OrderMonetarySummation oMonetarySummation)
        {
            // One TradeTaxType is written per order tax entry. When PriceType is true, the tax
            // value is subtracted from the base. Example: base 119.00 and tax 19.00 give a basis
            // of 100.00; with Fincancials > 0 both are negated first, so -119.00 - (-19.00) =
            // -100.00.
            string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");
            bool bFincancials = oOrder.oMember.get_lProp("Fincancials", 0) > 0;
            bool bPriceIncTax = oOrder.oMember.get_bProp("PriceType", false);

            foreach (SalesOrderTax orderTax in oOrder.Taxes)
            {                
                decimal cNetValue = orderTax.cTaxBase;
                decimal cTaxValue = orderTax.cTaxValue;
                // bei Korrekturbelegen immer in negativem Vorzeichen ausweisen
                if (bFincancials)
                {
                    cNetValue = -cNetValue;
                    cTaxValue = -cTaxValue;
                }
                if (bPriceIncTax)
                {
                    cNetValue -= cTaxValue;
                }                

                // The category code comes from ZUGFeRDHelper.sGetTradeTaxCategoryCode, using the
                // tax key and rate; the type is always "VAT".
                TradeTaxType tax = new TradeTaxType("VAT",
                    ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, orderTax.lTaxKey, orderTax.cTaxRate),
                    orderTax.cTaxRate, cNetValue, cTaxValue, sCurrUnit);
                oTradeTaxTypes.Add(tax);
            }
        }

		/// <summary>
		/// Schreibt den SpecifiedTradePaymentTerms
		/// </summary>
		/// <param name="oOrder">Auftrag</param>        
		private void mAddSpecifiedTradePaymentTerms(ClientInfo oClientInfo, SalesOrder oOrder)
		{
            // For each order payment, up to three terms are written (net target, cash discount 1,
            // cash discount 2), each counted in days from the valuta date. Only when none of these
            // day counts is positive is the payment condition text written as a single term.
            List<TradePaymentTermsType> oSpecifiedTradePaymentTerms = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradePaymentTerms;

            DynamicObject oOrderMember = oOrder.oMember;
            string sCurrUnit = oOrderMember.get_sProp("CurrUnit", "");
            DateTime dtBookingDate = oOrderMember.get_dtProp("BookingDate", new DateTime(0));
            decimal cOrderSumGross = oOrderMember.get_cProp("OrderSumGross", decimal.Zero);

            foreach (SalesOrderPayment orderPayment in oOrder.Payments)
            {                                
                int paymentTarget = orderPayment.oMember.get_lProp("PaymentTarget", 0);
                int cashDiscountDuration1 = orderPayment.oMember.get_lProp("CashDiscountDuration1", 0);
                int cashDiscountDuration2 = orderPayment.oMember.get_lProp("CashDiscountDuration2", 0);
                decimal cashDiscountPercent1 = orderPayment.oMember.get_cProp("CashDiscountPercent1", decimal.Zero);
                decimal cashDiscountPercent2 = orderPayment.oMember.get_cProp("CashDiscountPercent2", decimal.Zero);
                decimal paymentSum = orderPayment.oMember.get_cProp("PaymentSum", decimal.Zero);
                TradePaymentTermsType tradePaymentTermType;
                // The valuta date defaults to the booking date, both when ValutaDate is missing
                // and when it is MinValue.
                DateTime valutaDate = orderPayment.oMember.get_dtProp("ValutaDate", dtBookingDate);
                if (valutaDate == DateTime.MinValue)
                    valutaDate = dtBookingDate;

                int paymentCondition = orderPayment.oMember.get_lProp("PaymentCondition", 0);
                string sPaymentTermsDescription = null;
                TextType tradePaymentDescription = null;                
                // With a payment condition, the long text (ConditionDesc) and the short text
                // (ConditionShortDesc) are looked up; the short text, if present, is placed before
                // each term's own description.
                if (paymentCondition > 0)
                {
                    sPaymentTermsDescription = DataMethods.gsGetDBValue(oClientInfo, "ConditionDesc",
                        "tdPaymentConditions", "ConditionID=" + paymentCondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string sPaymentTermsDescriptionTmp = DataMethods.gsGetDBValue(oClientInfo, "ConditionShortDesc",
                        "tdPaymentConditions", "ConditionID=" + paymentCondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!string.IsNullOrEmpty(sPaymentTermsDescriptionTmp))                        
                        tradePaymentDescription= new TextType(sPaymentTermsDescriptionTmp);
                }

                if (paymentTarget > 0 || cashDiscountDuration1 > 0 || cashDiscountDuration2 > 0)
                {
                    TextType description = null;
                    // Kontaktllzahlung in Tagen netto
                    if (paymentTarget > 0)
                    {
                        tradePaymentTermType = new TradePaymentTermsType();                        
                        // The due date is the valuta date plus the given days, computed with
                        // DataTypeFunctions.DateAdd("d", …). Example: 30 days net gives a due date
                        // 30 days after the valuta date and a discount term of 30 DAY at 0
                        // percent.
                        tradePaymentTermType.DueDateDateTime.Item.SetDate(DataTypeFunctions.DateAdd("d",paymentTarget,valutaDate));
                        // A partial amount is written only for a non-zero payment sum that differs
                        // from the order's stored OrderSumGross, which is used without the sign
                        // change applied to the totals; a payment of 0 or one covering the whole
                        // order leaves PartialPaymentAmount empty.
                        if (paymentSum != decimal.Zero && paymentSum != cOrderSumGross)
                            tradePaymentTermType.PartialPaymentAmount.Add(new AmountType(paymentSum, sCurrUnit));

                        description = new TextType(Dictionary.gsTranslate(oClientInfo,
                            string.Format("{0} Tage netto",paymentTarget)));
                        TradePaymentDiscountTermsType paymentTradePaymentDiscountTerm = mGetTradePaymentDiscountTerm(paymentTarget, 0.0m);
                        // BasisDateTime is written only when the valuta date differs from the
                        // booking date; otherwise it is nulled so that the element is left out.
                        if (valutaDate != dtBookingDate)
                            paymentTradePaymentDiscountTerm.BasisDateTime.Item.SetDate(valutaDate);
                        else
                            paymentTradePaymentDiscountTerm.BasisDateTime = null;

                        tradePaymentTermType.ApplicableTradePaymentDiscountTerms.Add(paymentTradePaymentDiscountTerm);
                        if (tradePaymentDescription != null)
                            tradePaymentTermType.Description.Add(tradePaymentDescription);
                        tradePaymentTermType.Description.Add(description);
                        oSpecifiedTradePaymentTerms.Add(tradePaymentTermType);
                    }

                    // Skontozahlung 1
                    if (cashDiscountDuration1 > 0)
                    {
                        tradePaymentTermType = new TradePaymentTermsType();                        
                        tradePaymentTermType.DueDateDateTime.Item.SetDate(DataTypeFunctions.DateAdd("d", cashDiscountDuration1, valutaDate));
                        if (paymentSum != decimal.Zero && paymentSum != cOrderSumGross)
                            tradePaymentTermType.PartialPaymentAmount.Add(new AmountType(paymentSum, sCurrUnit));

                        // The percentage is formatted with "F1" under the current culture, e.g. 2
                        // becomes "2.0" or "2,0", and the finished text goes through
                        // Dictionary.gsTranslate.
                        description = new TextType(Dictionary.gsTranslate(oClientInfo,
                            string.Format("{0}% bei Zahlung innerhalb {1} Tagen nach Rechnungsdatum", cashDiscountPercent1.ToString("F1"), cashDiscountDuration1)));
                        TradePaymentDiscountTermsType paymentTradePaymentDiscountTerm = mGetTradePaymentDiscountTerm(cashDiscountDuration1, cashDiscountPercent1);
                        if (valutaDate != dtBookingDate)
                            paymentTradePaymentDiscountTerm.BasisDateTime.Item.SetDate(valutaDate);
                        else
                            paymentTradePaymentDiscountTerm.BasisDateTime = null;
                        tradePaymentTermType.ApplicableTradePaymentDiscountTerms.Add(paymentTradePaymentDiscountTerm);
                        if (tradePaymentDescription != null)
                            tradePaymentTermType.Description.Add(tradePaymentDescription);
                        tradePaymentTermType.Description.Add(description);                                                
                        oSpecifiedTradePaymentTerms.Add(tradePaymentTermType);
                    }

                    // Skontozahlung 2
                    if (cashDiscountDuration2 > 0)
                    {
                        // The second cash discount works like the first, with
                        // CashDiscountDuration2 and CashDiscountPercent2; terms are appended in
                        // the order net, discount 1, discount 2.
                        tradePaymentTermType = new TradePaymentTermsType();
                        tradePaymentTermType.DueDateDateTime.Item.SetDate(DataTypeFunctions.DateAdd("d", cashDiscountDuration2, valutaDate));
                        if (paymentSum != decimal.Zero && paymentSum != cOrderSumGross)
                            tradePaymentTermType.PartialPaymentAmount.Add(new AmountType(paymentSum, sCurrUnit));

                        description = new TextType(Dictionary.gsTranslate(oClientInfo,
                            string.Format("{0}% bei Zahlung innerhalb {1} Tagen nach Rechnungsdatum", cashDiscountPercent2.ToString("F1"), cashDiscountDuration2)));
                        TradePaymentDiscountTermsType paymentTradePaymentDiscountTerm = mGetTradePaymentDiscountTerm(cashDiscountDuration2, cashDiscountPercent2);
                        if (valutaDate != dtBookingDate)
                            paymentTradePaymentDiscountTerm.BasisDateTime.Item.SetDate(valutaDate);
                        else
                            paymentTradePaymentDiscountTerm.BasisDateTime = null;
                        tradePaymentTermType.ApplicableTradePaymentDiscountTerms.Add(paymentTradePaymentDiscountTerm);
                        if (tradePaymentDescription != null)
                            tradePaymentTermType.Description.Add(tradePaymentDescription);
                        tradePaymentTermType.Description.Add(description);
                        oSpecifiedTradePaymentTerms.Add(tradePaymentTermType);
                    }
                }
                else if (!string.IsNullOrEmpty(sPaymentTermsDescription))
                {
                    // hier kommt z.B. "sofort ohne Abzug" heraus
                    tradePaymentTermType = new TradePaymentTermsType();
                    if (tradePaymentDescription != null)
                        tradePaymentTermType.Description.Add(tradePaymentDescription);
                    tradePaymentTermType.Description.Add(new TextType(sPaymentTermsDescription));
                    // Without day counts, the condition text term is due on the valuta date
                    // itself; a payment with neither day counts nor condition text adds no term.
                    tradePaymentTermType.DueDateDateTime.Item.SetDate(valutaDate);
                    if (paymentSum != decimal.Zero && paymentSum != cOrderSumGross)
                        tradePaymentTermType.PartialPaymentAmount.Add(new AmountType(paymentSum, sCurrUnit));

                    oSpecifiedTradePaymentTerms.Add(tradePaymentTermType);
                }
            }
		}

        /// <summary>
        /// Holte ein TradePaymentDiscountTermsType-Element
        /// </summary>
        /// <param name="lCashDiscountDuration"></param>
        /// <param name="cCashDiscountPercent"></param>
        /// <returns></returns>
        private static TradePaymentDiscountTermsType mGetTradePaymentDiscountTerm(int lCashDiscountDuration, decimal cCashDiscountPercent)
        {
            // Builds a discount term whose basis period is lCashDiscountDuration days (unit "DAY")
            // and whose percentage is cCashDiscountPercent; the net term passes 0 percent.
            TradePaymentDiscountTermsType paymentTradePaymentDiscountTerm = new TradePaymentDiscountTermsType();
            paymentTradePaymentDiscountTerm.BasisPeriodMeasure.unitCode = "DAY";
            paymentTradePaymentDiscountTerm.BasisPeriodMeasure.Value = lCashDiscountDuration;
            paymentTradePaymentDiscountTerm.CalculationPercent.Value = cCashDiscountPercent;
            return paymentTradePaymentDiscountTerm;
        }
        /// <summary>
        /// Holt das TradeSettlementPaymentMeansType-Element
        /// </summary>
        private TradeSettlementPaymentMeansType mGetTradeSettlementPaymentMeans(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            // The payee account is set from the bank account that ZUGFeRDHelper.getBankAccount
            // finds for the order's currency and division.
            TradeSettlementPaymentMeansType payment = new TradeSettlementPaymentMeansType();
            int lDivisionNr = oOrder.oMember.get_lProp("DivisionNr", 0);
            string sCurrUnit = oOrder.oMember.get_sProp("CurrUnit", "");
            DynamicObject oBankAccount = ZUGFeRDHelper.getBankAccount(oClientInfo, sCurrUnit, lDivisionNr);
            // This call runs before TypeCode is assigned below, so the InHouseCredit comparison
            // inside mSetPayeePartyCreditorFinancialAccount sees the TypeCode the new object
            // starts with.
            mSetPayeePartyCreditorFinancialAccount(payment, oBankAccount);

            SalesOrderPayments oPayments = oOrder.Payments;
			// The payment means is derived only when Fincancials is negative and the order has
			// payments; in every other case TypeCode is Unknown.
			if( oOrder.oMember.get_lProp("Fincancials", 0) < 0 && oPayments.lCount() > 0)
			{
                SalesOrderPayment oPayment = oPayments.oDefaultPayment;
                // The default payment's CollectionType selects a tdCollectionTypes row; with no
                // row the code is Unknown and no Information text is added.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCollectionTypes",
                    "CollectionTypeID=" + oPayment.oMember.get_sProp("CollectionType", "").gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (rs.EOF)
                    payment.TypeCode.Value = ((int)ZUGFeRDEnums.wfPaymentMeansCodeType.Unknown).ToString();
                else
                {
                    // Kreditkarte
                    if (rs.get_Item("IsCreditCard").bValue)
                        payment.TypeCode.Value = ((int) ZUGFeRDEnums.wfPaymentMeansCodeType.PaymentCard).ToString();
                    else if (rs.get_Item("PaymentSystem").sValue.bIsNotNullOrEmpty())
                        payment.TypeCode.Value = ((int)ZUGFeRDEnums.wfPaymentMeansCodeType.BankPayment).ToString();
                    // Lastschrift
                    else if (rs.get_Item("HasBankAccount").bValue)
                    {
                        // The flags are tested in a fixed order (credit card, payment system, bank
                        // account, payment allowed), so the first one that matches decides the
                        // code. For direct debit, the order's BankDataID is preferred over the
                        // payment's, and the customer's bank data becomes the payer account.
                        payment.TypeCode.Value = ((int) ZUGFeRDEnums.wfPaymentMeansCodeType.DirectDebit).ToString();                        
                        int lCustomer = oOrder.oMember.get_lProp("CustomerID", 0);
                        int lBankDataID = oOrder.oMember.get_lProp("BankDataID", 0);
                        if (lBankDataID == 0)
                            lBankDataID = oPayment.oMember.get_lProp("BankDataID", 0);

                        DynamicObject oCustomerBankData = ZUGFeRDHelper.getCustomerBankData(oClientInfo, lBankDataID, lCustomer);
                        mSetPayerPartyDebtorFinancialAccount(payment, oCustomerBankData);
                    }
                    else if (rs.get_Item("PaymentAllowed").bValue)
                        payment.TypeCode.Value = ((int)ZUGFeRDEnums.wfPaymentMeansCodeType.Cheque).ToString();
                    else
                        payment.TypeCode.Value = ((int)ZUGFeRDEnums.wfPaymentMeansCodeType.Unknown).ToString();
                    // The collection type's description is added as Information whenever a row was
                    // found, whichever code was chosen.
                    payment.Information.Add(new TextType(rs.get_Item("CollectionTypeDesc").sValue));
                }                
            }
            else
                payment.TypeCode.Value = ((int)ZUGFeRDEnums.wfPaymentMeansCodeType.Unknown).ToString();
			return payment;
		}

        private static void mSetPayerPartyDebtorFinancialAccount(TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType, DynamicObject oCustomerBankData)
        {
            // Bank data without properties leaves the payer account untouched. Otherwise the IBAN
            // is always written; account number, bank code and BIC only when TypeCode equals
            // InHouseCredit, and the institution only when both bank code and BIC are present.
            if (oCustomerBankData.lPropertyCount > 0)
            {
                oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount.IBANID.Value = oCustomerBankData.get_sProp("BankIBAN", "");
                if (oTradeSettlementPaymentMeansType.TypeCode.Value == ((int)ZUGFeRDEnums.wfPaymentMeansCodeType.InHouseCredit).ToString())
                {
                    oTradeSettlementPaymentMeansType.PayerPartyDebtorFinancialAccount.ProprietaryID.Value = oCustomerBankData.get_sProp("BankAccountNumber", "");                    
                    string sBankNumber = oCustomerBankData.get_sProp("BankNumber", "");
                    string sBIC = oCustomerBankData.get_sProp("BankBIC", "");
                    if (string.IsNullOrEmpty(sBankNumber) || string.IsNullOrEmpty(sBIC))
                        oTradeSettlementPaymentMeansType.PayerSpecifiedDebtorFinancialInstitution = null;
                    else
                    {
                        oTradeSettlementPaymentMeansType.PayerSpecifiedDebtorFinancialInstitution.Name.Value = oCustomerBankData.get_sProp("Bank", "");
                        oTradeSettlementPaymentMeansType.PayerSpecifiedDebtorFinancialInstitution.GermanBankleitzahlID.Value = sBankNumber;
                        oTradeSettlementPaymentMeansType.PayerSpecifiedDebtorFinancialInstitution.BICID.Value = oCustomerBankData.get_sProp("BankBIC", "");
                    }
                }
                else
                    oTradeSettlementPaymentMeansType.PayerSpecifiedDebtorFinancialInstitution = null;
            }
        }

        private static void mSetPayeePartyCreditorFinancialAccount(TradeSettlementPaymentMeansType oTradeSettlementPaymentMeansType ,DynamicObject oSupplierBankData)
        {
            // Same rules for the payee: account owner and IBAN whenever bank data exists, and the
            // proprietary account number and institution only for InHouseCredit with both bank
            // code and BIC set; otherwise the institution is nulled.
            if (oSupplierBankData.lPropertyCount > 0)
            {
                oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.AccountName.Value = oSupplierBankData.get_sProp("BankAccountOwner", "");
                oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID.Value = oSupplierBankData.get_sProp("BankIBAN", "");
                if (oTradeSettlementPaymentMeansType.TypeCode.Value == ((int) ZUGFeRDEnums.wfPaymentMeansCodeType.InHouseCredit).ToString())
                {
                    oTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.ProprietaryID.Value = oSupplierBankData.get_sProp("BankAccountNumber", "");
                    string sBankNumber = oSupplierBankData.get_sProp("BankNumber", "");
                    string sBIC = oSupplierBankData.get_sProp("BankBIC", "");
                    if (string.IsNullOrEmpty(sBankNumber) || string.IsNullOrEmpty(sBIC))
                        oTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution = null;
                    else
                    {                        
                        oTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution.Name.Value = oSupplierBankData.get_sProp("Bank", "");
                        oTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution.GermanBankleitzahlID.Value = sBankNumber;
                        oTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution.BICID.Value = sBIC;
                    }
                }
                else
                    oTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution = null;
            }
        }

        /// <summary>
        /// Die Positionen schreiben
        /// </summary>
		private void mHandlePositions(ClientInfo oClientInfo, SalesOrder oOrder)
		{
            DynamicObject oOrderMember = oOrder.oMember;
            SupplyChainTradeTransactionType oSupplyChainTradeTransaction = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction;
            bool bPriceIncTax = oOrderMember.get_bProp("PriceType", false);
			// When PriceType is true, the order is recalculated by ZUGFeRDHelper.mRecalcOrder
			// before any position is read, so the positions below see the recalculated values.
			if(bPriceIncTax)
                ZUGFeRDHelper.mRecalcOrder(oClientInfo, oOrder);

            // alle Positionen durchgehen
            foreach (SalesOrderPos orderPos in oOrder.Positions)
            {
                // Deleted positions and internal positions are not exported.
                if (orderPos.oMember.get_lProp("PosDeleted", 0) != 0
                    || orderPos.oMember.get_bProp("IsInternalPos", false))
                    continue;

                int lPosType = orderPos.oMember.get_lProp("PosType", 0);
                switch ((ZUGFeRDEnums.wfPosType)lPosType)
				{
                    // Normal, Noncalc and Set positions become line items, and Sum positions
                    // become header allowances or charges; text, delivery and package positions,
                    // like any other PosType, are not exported.
                    case ZUGFeRDEnums.wfPosType.Noncalc:
                    case ZUGFeRDEnums.wfPosType.Normal:
                    case ZUGFeRDEnums.wfPosType.Set:
                        oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem.Add(mGetProductPosition(oClientInfo, oOrder, orderPos));
						break;
                    case ZUGFeRDEnums.wfPosType.Sum:
                        oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeAllowanceCharge.Add(mGetSumPosition(oClientInfo, oOrder, orderPos));
						break;
                    case ZUGFeRDEnums.wfPosType.Text:
                        break;
                    case ZUGFeRDEnums.wfPosType.Delivery:
						// Frachtkosten
						break;
					case ZUGFeRDEnums.wfPosType.Package:
						// Verpackungskosten
						break;
				}
            }
		}

        private TradeAllowanceChargeType mGetSumPosition(ClientInfo oClientInfo, SalesOrder oOrder,SalesOrderPos oPos)
        {
            DynamicObject oOrderMember = oOrder.oMember;
            string sCurrUnit = oOrderMember.get_sProp("CurrUnit", "");
            // Builds one header allowance or charge from a Sum position: the Discount percent, the
            // position's Price as basis amount, DiscountS as actual amount, and name1 as reason
            // when present.
            int lDiscountType = oPos.oMember.get_lProp("DiscountType", 0);                    
            decimal cPrice = oPos.oMember.get_cProp("Price", decimal.Zero);
            decimal cDiscount = oPos.oMember.get_cProp("Discount", decimal.Zero);
            decimal cDiscountS = oPos.oMember.get_cProp("DiscountS", decimal.Zero);
            string sName = oPos.oMember.get_sProp("name1", "");
            int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);                                  
            TradeAllowanceChargeType allowanceCharge = new TradeAllowanceChargeType();

            // Only ExtraCharge marks a charge; every other DiscountType is an allowance and has
            // the sign of DiscountS inverted, which mAddMonetarySummation later removes with
            // Math.Abs.
            switch ((ZUGFeRDEnums.wfPosDiscountType)lDiscountType)
            {
                case ZUGFeRDEnums.wfPosDiscountType.ExtraCharge:
                    allowanceCharge.ChargeIndicator.Item = true;
                    break;
                default:
                    allowanceCharge.ChargeIndicator.Item = false;
                    cDiscountS *= -1;
                    break;
            }

            if (!string.IsNullOrEmpty(sName))
                allowanceCharge.Reason.Value = sName;
            allowanceCharge.CalculationPercent.Value = cDiscount;
            allowanceCharge.BasisAmount = new AmountType(cPrice, sCurrUnit);
            allowanceCharge.ActualAmount.Add(new AmountType(cDiscountS, sCurrUnit, 2));
            allowanceCharge.BasisQuantity = null;
            allowanceCharge.ReasonCode = null;

            // hole Steuer aus dem letzten Artikel
            if (lTaxKey > 0)
            {                
                // A Sum position with a tax key takes its tax from the nearest preceding position
                // of the same order with TaxKey > 0 and PosType 1, 2 or 3 (the highest PosIndex
                // below its own); its own key only triggers the lookup. Without such a position,
                // no tax category is attached.
                int lPosIndex = oPos.oMember.get_lProp("PosIndex", 0);
                int lOrderID = oPos.oMember.get_lProp("OrderID", 0);
                FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 1 TaxKey", "tdSalesOrderPos", "PosType IN (1,2,3) AND TaxKey>0 AND OrderID=" + lOrderID.ToString() + " AND PosIndex<" + lPosIndex.ToString(), string.Empty, "PosIndex desc", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!frs.EOF)
                {
                    lTaxKey = frs[0].lValue;
                    decimal cTaxRate = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
                    TradeTaxType tradeTax = new TradeTaxType("VAT",
                        ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxRate),
                        cTaxRate);
                    tradeTax.ExemptionReason = null;
                    allowanceCharge.CategoryTradeTax.Add(tradeTax);
                }
            }

            return allowanceCharge;
        }

        /// <summary>
        /// Builds a line item that carries only the position index and up to three notes (PosText,
        /// name1, name2); delivery, agreement, product, and the settlement's currency, invoicee and
        /// summation are nulled so that nothing else is serialized.
        /// </summary>
        private SupplyChainTradeLineItemType mGetTextPosition(ClientInfo oClientInfo, SalesOrderPos oPos)
        {
            SupplyChainTradeLineItemType item = new SupplyChainTradeLineItemType();
            item.AssociatedDocumentLineDocument.LineID.Value = oPos.oMember.get_sProp("PosIndex","");

            string s = oPos.oMember.get_sProp("PosText", "");
            if (!string.IsNullOrEmpty(s))
                item.AssociatedDocumentLineDocument.IncludedNote.Add(new NoteType(s));
            s = oPos.oMember.get_sProp("name1", "");
            if (!string.IsNullOrEmpty(s))
                item.AssociatedDocumentLineDocument.IncludedNote.Add(new NoteType(s));
            s = oPos.oMember.get_sProp("name2", "");
            if (!string.IsNullOrEmpty(s))
                item.AssociatedDocumentLineDocument.IncludedNote.Add(new NoteType(s));

            item.SpecifiedSupplyChainTradeDelivery = null;
            item.SpecifiedSupplyChainTradeAgreement = null;
            item.SpecifiedSupplyChainTradeSettlement.InvoiceCurrencyCode = null;
            item.SpecifiedSupplyChainTradeSettlement.InvoiceeTradeParty = null;
            item.SpecifiedSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation = null;
            item.SpecifiedTradeProduct = null;
            return item;
        }

        private SupplyChainTradeLineItemType mGetProductPosition(ClientInfo oClientInfo, SalesOrder oOrder, SalesOrderPos oPos)
		{
            DynamicObject oOrderMember = oOrder.oMember;
            string sCurrUnit = oOrderMember.get_sProp("CurrUnit", "");

            SupplyChainTradeLineItemType item = new SupplyChainTradeLineItemType();
            // The line ID is the PosIndex as text; the EAN for product and unit, when found,
            // becomes the product's GlobalID with scheme "0160".
            item.AssociatedDocumentLineDocument.LineID.Value = oPos.oMember.get_sProp("PosIndex", "");

            int lProductID = oPos.oMember.get_lProp("ProductID", 0);
            string EAN = ZUGFeRDHelper.sGetProductEANNumber(oClientInfo, lProductID, oPos.oMember.get_sProp("Unit", ""));
            if (!string.IsNullOrEmpty(EAN))
                item.SpecifiedTradeProduct.GlobalID.Add(new IDType(EAN, "0160"));

            // name1 becomes the product name, while name2 and PosText become notes of the line
            // document.
            string sName = oPos.oMember.get_sProp("name1", "");
            if (!string.IsNullOrEmpty(sName))                
                item.SpecifiedTradeProduct.Name.Add(new TextType(sName));                        
            sName = oPos.oMember.get_sProp("name2", "");
            if (!string.IsNullOrEmpty(sName))
                item.AssociatedDocumentLineDocument.IncludedNote.Add(new NoteType(sName));
            sName = oPos.oMember.get_sProp("PosText", "");
            if (!string.IsNullOrEmpty(sName))
                item.AssociatedDocumentLineDocument.IncludedNote.Add(new NoteType(sName));             

            decimal cQuantity = oPos.oMember.get_cProp("Quantity", decimal.Zero);        
            int lPriceDecimals = oPos.oMember.get_lProp("PriceDecimals", 0);
            decimal cTurnover = oPos.oMember.get_cProp("Turnover", decimal.Zero);
            decimal cPrice = oPos.oMember.get_cProp("Price", decimal.Zero);
            decimal cPriceUnit = oPos.oMember.get_cProp("PriceUnit", decimal.Zero);
            // The price base unit and the position unit are translated to quantity unit codes by
            // ZUGFeRDHelper.QuantityCodes; an empty price base unit stays empty and suppresses
            // BasisQuantity below.
            string sPriceBaseUnit = oPos.oMember.get_sProp("PriceBaseUnit", "");
            if(!string.IsNullOrEmpty(sPriceBaseUnit))
            {
                sPriceBaseUnit = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sPriceBaseUnit);
            }            
            decimal cPriceS = oPos.oMember.get_cProp("PriceS", decimal.Zero);
            decimal cDiscountS = oPos.oMember.get_cProp("DiscountS", decimal.Zero);           
            decimal cDiscount = oPos.oMember.get_cProp("Discount", decimal.Zero);
            int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
            string sUnit = oPos.oMember.get_sProp("Unit", "");
            string sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);
            decimal cNetPrice = cPrice;
            TradePriceType price;

            // dann eine  TradeTax            
            if (lTaxKey > 0)
            {
                // The tax rate comes from the position's own TaxKey; without a key, the line gets
                // no ApplicableTradeTax.
                decimal cTaxRate = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
                TradeTaxType tradeTax = new TradeTaxType("VAT",
                    ZUGFeRDHelper.sGetTradeTaxCategoryCode(oClientInfo, lTaxKey, cTaxRate),
                    cTaxRate);
                item.SpecifiedSupplyChainTradeSettlement.ApplicableTradeTax.Add(tradeTax);
            }

            // Two prices are written, first the gross price with any discount attached, then the
            // net price; both carry the same BasisQuantity, which requires PriceUnit > 0 and a
            // base unit code.
            price = new TradePriceType(sCurrUnit, cPrice);
            if (cPriceUnit > decimal.Zero && !string.IsNullOrEmpty(sPriceBaseUnit))
            {
                price.BasisQuantity = new QuantityType() { Value = cPriceUnit, unitCode = sPriceBaseUnit };
            }
            else
            {   // vielleicht nützlich, für z.B.: cPriceUnit=0
                price.BasisQuantity = null;
            }

            // A non-zero Discount percent becomes an allowance on the gross price, and a negative
            // percent flags it as a charge. The amount is Discount × Price / 100. Example: price
            // 50.00 with discount 10 gives 5.00; discount -10 gives -5.00 with ChargeIndicator
            // true.
            if (cDiscount != decimal.Zero)
            {
                TradeAllowanceChargeType allowanceCharge = new TradeAllowanceChargeType();
                allowanceCharge.CalculationPercent.Value = cDiscount;
                if (cDiscount < decimal.Zero)
                    allowanceCharge.ChargeIndicator.Item = true;                
                allowanceCharge.BasisAmount = new AmountType(cPrice, sCurrUnit, 4);
                allowanceCharge.BasisQuantity = null;
                allowanceCharge.ReasonCode = null;
                allowanceCharge.Reason = null;
                allowanceCharge.SequenceNumeric = null;
                decimal cActualAmount = (cDiscount * cPrice) / 100;                
                allowanceCharge.ActualAmount.Add(new AmountType(cActualAmount, sCurrUnit,4));
                price.AppliedTradeAllowanceCharge.Add(allowanceCharge);
            }

            item.SpecifiedSupplyChainTradeAgreement.GrossPriceProductTradePrice.Add(price);
            // Net price = price × (1 − Discount/100). Example: 50.00 with 10 gives 45.00, and with
            // -10 gives 55.00. This is computed after the gross price was added, so the gross
            // price keeps the original value.
            cNetPrice *= (decimal.One - cDiscount/100);

            price = new TradePriceType(sCurrUnit, cNetPrice);
            if (cPriceUnit > decimal.Zero && !string.IsNullOrEmpty(sPriceBaseUnit))
            {
                price.BasisQuantity = new QuantityType() { Value = cPriceUnit, unitCode = sPriceBaseUnit };
            }
            else
            {   // vielleicht nützlich, für z.B.: cPriceUnit=0
               price.BasisQuantity = null;
            }
            item.SpecifiedSupplyChainTradeAgreement.NetPriceProductTradePrice.Add(price);          

			// unit-Werte: Stueck=C62, Kg=KGM, Meter=MTR, Liter=LTR
            string sPackageUnitCode = null;

			// Without a unit code, BilledQuantity is dropped; otherwise the quantity is negated
			// for Fincancials > 0, matching the negated amounts.
			if (string.IsNullOrEmpty(sQuantityUnitCode))
				item.SpecifiedSupplyChainTradeDelivery.BilledQuantity = null;
			else
            {
                item.SpecifiedSupplyChainTradeDelivery.BilledQuantity.unitCode = sQuantityUnitCode;
                if (oOrder.oMember.get_lProp("Fincancials", 0) > 0)
                    item.SpecifiedSupplyChainTradeDelivery.BilledQuantity.Value = -cQuantity;
                else
                    item.SpecifiedSupplyChainTradeDelivery.BilledQuantity.Value = cQuantity;
            }

			if (string.IsNullOrEmpty(sPackageUnitCode))
                item.SpecifiedSupplyChainTradeDelivery.PackageQuantity = null;
			else
                item.SpecifiedSupplyChainTradeDelivery.PackageQuantity.unitCode = sPackageUnitCode;

            // ProductNumber is always written as SellerAssignedID, even when empty; the position's
            // ReferenceNumber becomes BuyerAssignedID only when present.
            string productNumber = oPos.oMember.get_sProp("ProductNumber", "");
            string referenceNumber = oPos.oMember.get_sProp("ReferenceNumber", "");
            item.SpecifiedTradeProduct.SellerAssignedID.Value = productNumber;
            if (!string.IsNullOrEmpty(referenceNumber))
                item.SpecifiedTradeProduct.BuyerAssignedID.Value = referenceNumber;

            mAddReferencedProductItems(oClientInfo, item.SpecifiedTradeProduct.IncludedReferencedProduct, oOrder, oPos);

            TradeSettlementMonetarySummationType summ = item.SpecifiedSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation;
            // Line total = PriceS + DiscountS. Example: PriceS 50.00 and DiscountS -5.00 give
            // 45.00. Both values are negated for Fincancials > 0, and the allowance/charge total
            // is written only for a non-zero DiscountS.
            decimal cLineTotalAmount = cPriceS + cDiscountS;
            decimal cTotalAllowanceChargeAmount = cDiscountS;
            // bei Korrekturbelegen immer in negativem Vorzeichen ausweisen
            if (oOrder.oMember.get_lProp("Fincancials", 0) > 0)
            {                
                cLineTotalAmount = -cLineTotalAmount;
                cTotalAllowanceChargeAmount = -cTotalAllowanceChargeAmount;
            }

            summ.LineTotalAmount.Add(new AmountType(cLineTotalAmount, sCurrUnit, 2));
            if (cDiscountS != decimal.Zero)
            {
                summ.TotalAllowanceChargeAmount.Add(new AmountType(cTotalAllowanceChargeAmount, sCurrUnit, 4));
            }

			// A position delivery date becomes one actual delivery event; without one, the event
			// list is nulled. lCreateOrder reads this event back when a line has no delivery note
			// date.
			DateTime dt = oPos.oMember.get_dtProp("DeliveryDate", new DateTime(0));
			if(dt > DateTime.MinValue)
				item.SpecifiedSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent.Add(new DateTimeType(dt));
			else
				item.SpecifiedSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent = null;
            // These nulls limit the line item to product, prices, quantity, tax and totals;
            // parties, references and currency are not repeated per line.
            item.SpecifiedTradeProduct.OriginTradeCountry = null;
            item.SpecifiedSupplyChainTradeAgreement.SellerTradeParty = null;
            item.SpecifiedSupplyChainTradeAgreement.BuyerTradeParty = null;
            item.SpecifiedSupplyChainTradeAgreement.ProductEndUserTradeParty = null;
            item.SpecifiedSupplyChainTradeAgreement.ApplicableTradeDeliveryTerms = null;
            item.SpecifiedSupplyChainTradeDelivery.ShipToTradeParty = null;
            item.SpecifiedSupplyChainTradeDelivery.ShipFromTradeParty = null;
            item.SpecifiedSupplyChainTradeDelivery.UltimateShipToTradeParty = null;
            item.SpecifiedSupplyChainTradeDelivery.ChargeFreeQuantity = null;
            item.SpecifiedSupplyChainTradeDelivery.RelatedSupplyChainConsignment = null;
            item.SpecifiedSupplyChainTradeDelivery.DespatchAdviceReferencedDocument = null;
            item.SpecifiedSupplyChainTradeDelivery.DeliveryNoteReferencedDocument = null;
            item.SpecifiedSupplyChainTradeSettlement.InvoiceCurrencyCode = null;
            item.SpecifiedSupplyChainTradeSettlement.InvoiceeTradeParty = null;
            return item;
        }

        private void mAddReferencedProductItems(ClientInfo oClientInfo, List<ReferencedProductType> oIncludedReferencedProducts, SalesOrder oOrder, SalesOrderPos oPos)
        {            
            // Variants are exported only for a product with HasVariants. Each variant whose
            // ZUGFeRDHelper.ReferencedProductType has a name becomes an IncludedReferencedProduct,
            // with the variant's quantity in the position's unit code.
            int lProductID = oPos.oMember.get_lProp("ProductID", 0);
            bool bHasVariants = oPos.oMember.get_bProp("HasVariants", false);
            string sUnit = oPos.oMember.get_sProp("Unit", "");
            string sQuantityUnitCode = ZUGFeRDHelper.QuantityCodes.sGetQuantityUnitCodeFromUnit(sUnit);
            // zusätzliche Varianten(Attribute) auflösen in der GTIN sollte sich die Varianten wiederspiegeln
            if (lProductID == 0 || !bHasVariants)
                return;
            int lCustomer = oOrder.oMember.get_lProp("CustomerID", 0);
            foreach (SalesOrderPosVar var in oPos.Variants)
            {
                ZUGFeRDHelper.ReferencedProductType referencedProduct = new ZUGFeRDHelper.ReferencedProductType(oClientInfo, lCustomer, oPos, var);
                if(!string.IsNullOrEmpty(referencedProduct.Name))
                {
                    ReferencedProductType finalReferencedProduct = new ReferencedProductType();
                    finalReferencedProduct.UnitQuantity.Add(new QuantityType(sQuantityUnitCode, var.oMember.get_cProp("Quantity", decimal.Zero)));
                    finalReferencedProduct.Name.Add(new TextType(referencedProduct.Name));
                    // The description is added only when it differs from the name, and the
                    // GlobalID only when its key is "0160"; other keys are not exported.
                    if(!string.IsNullOrEmpty(referencedProduct.Description)
                        && referencedProduct.Name != referencedProduct.Description)
                    {
                        finalReferencedProduct.Description.Add(new TextType(referencedProduct.Description));
                    }
                    if (!string.IsNullOrEmpty(referencedProduct.GlobalID.Value)
                        && referencedProduct.GlobalID.Key == "0160")
                    {
                        finalReferencedProduct.GlobalID.Add(new IDType(referencedProduct.GlobalID.Value, "0160"));
                    }
                    oIncludedReferencedProducts.Add(finalReferencedProduct);
                }
            }
        }

        /// <summary>
        /// Zur ZUGFERD-XMK-Datei gehörige Kundennr. ermitteln. Drei Möglichkeiten: 
        /// 1. Über die mitgegebenen Kundennr, 
        /// 2. Über die Bankverbindung, wenn möglich, oder, 
        /// 3. Über die Namen der Käuferfirma.
        /// </summary>
        /// <param name="oClientinfo">Info about the Client</param>
        /// <returns>ID of Customer</returns>
        public int lGetCustomerId(ClientInfo oClientinfo)
        {
            // Three stages stop at the first positive ID: buyer IDs against CustomerNumber, then
            // each payment means' payer bank data against tdBankData, then buyer names against
            // Name1. If nothing matches, the result of the last lookup made (0 or less) is
            // returned.
            string sTable = "tdCustomers";
            List<string> oPossibleBuyers = GetBuyerTradePartyIds();
            int lCustomerId = 0;
            foreach (string sTradePartyId in oPossibleBuyers)
            {
                if (!string.IsNullOrWhiteSpace(sTradePartyId))
                {
                    lCustomerId = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, 
                        "CustomerNumber=" + sTradePartyId.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lCustomerId > 0)
                        return lCustomerId;
                }
            }
            sTable = "tdBankData";
            List<TradeSettlementPaymentMeansType> oPhpuPayMeansTypes = CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
            foreach (TradeSettlementPaymentMeansType oPhpuPayMeansType in oPhpuPayMeansTypes)
            {
                string sIBAN = oPhpuPayMeansType.PayerPartyDebtorFinancialAccount.IBANID.Value;
                string sDebtorBankAccountID = oPhpuPayMeansType.PayerPartyDebtorFinancialAccount.ProprietaryID.Value;
                // The payer account and institution are read without null checks, so each payment
                // means must carry them; ZUGFeRDHelper.msGetScanBankDataClause builds the lookup
                // condition from account number, bank code and IBAN.
                string sDebtorGermanBankleitzahlID = oPhpuPayMeansType.PayerSpecifiedDebtorFinancialInstitution.GermanBankleitzahlID.Value;
                lCustomerId = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, 
                    ZUGFeRDHelper.msGetScanBankDataClause(sDebtorBankAccountID, sDebtorGermanBankleitzahlID, sIBAN),
                    0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lCustomerId > 0)
                    return lCustomerId;
            }
            sTable = "tdAddresses a inner join tdCustomers c on a.AddressID=c.AddressID";
            List<string> oPossibleBuyerNames = GetBuyerTradePartyNames();
            foreach (string sTradePartyName in oPossibleBuyerNames)
            {
                if (!string.IsNullOrWhiteSpace(sTradePartyName))
                {
                    lCustomerId = DataMethods.glGetDBValue(oClientinfo, "CustomerID", sTable, "Name1="+sTradePartyName.gs2Sql(),
                        0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lCustomerId > 0)
                        return lCustomerId;
                }
            }
            return lCustomerId;
        }

        /// <summary>
        /// Zur ZUGFERD-XMK-Datei gehörige Lieferanten-ID ermitteln. Drei Möglichkeiten: 
        /// 1. Über die Steuernummer, 
        /// 2. Über die Bankverbindung, wenn möglich, oder, 
        /// 3. Über die Namen der Lieferfirma.
        /// </summary>
        /// <param name="oClientinfo">ClientInfo</param>
        /// <returns>ID of Supplier</returns>
        public int lGetSupplierId(ClientInfo oClientinfo)
        {            
            // Tries in order: seller tax registrations (VA against EUVATNumber, FC against
            // TaxNumber), payee bank data of active suppliers, buyer IDs against ReferenceNumber,
            // seller IDs against ReferenceNumber or SupplierNumber, seller names against address
            // names, seller IDs again through the address join, and finally an earlier import with
            // the same invoice number. The first positive ID ends the search.
            int lSupplierId = 0;
            TradePartyType oSellerTradeParty = this.GetSellerTradeParty();
            List<TaxRegistrationType> oTaxRegistrationType = oSellerTradeParty.SpecifiedTaxRegistration;
            if (oTaxRegistrationType != null)
            {
                foreach (TaxRegistrationType oScannedTaxRegistrationType in oTaxRegistrationType)
                {
                    IDType id = oScannedTaxRegistrationType.ID;
                    if (id == null)
                        continue;
                    // Registrations without scheme or value are skipped, and schemes other than VA
                    // and FC leave lSupplierId unchanged.
                    if(!string.IsNullOrEmpty(id.schemeID) && !string.IsNullOrEmpty(id.Value))
                    {
                        switch (id.schemeID)
                        {
                            case "VA":
                                lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers",
                                    "EUVATNumber=" + id.Value.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                break;
                            case "FC":
                                lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", "tdSuppliers",
                                    "TaxNumber=" + id.Value.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                break;
                        }
                        if (lSupplierId > 0)
                            return lSupplierId;
                    }
                }
            }
            List<TradeSettlementPaymentMeansType> oPayeePartyTradeSettlementPaymentMeansType = 
                this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans;
            if (oPayeePartyTradeSettlementPaymentMeansType != null)
            {
                foreach (TradeSettlementPaymentMeansType oScannedPayeePartyTradeSettlementPaymentMeansType in oPayeePartyTradeSettlementPaymentMeansType)
                {
                    if (oScannedPayeePartyTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount != null)
                    {
                        string sIBAN = string.Empty;
                        string sCreditorBankAccountID = string.Empty;
                        string sCreditorGermanBankleitzahlID = string.Empty;
                        // Unlike lGetCustomerId, each account part is null-checked and defaults to
                        // an empty string, and only suppliers with InActive=0 are considered.
                        if (oScannedPayeePartyTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID != null)
                            sIBAN = oScannedPayeePartyTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.IBANID.Value;
                        if (oScannedPayeePartyTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.ProprietaryID != null)
                            sCreditorBankAccountID = oScannedPayeePartyTradeSettlementPaymentMeansType.PayeePartyCreditorFinancialAccount.ProprietaryID.Value;
                        if (oScannedPayeePartyTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution != null 
                            && oScannedPayeePartyTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution.GermanBankleitzahlID != null)
                            sCreditorGermanBankleitzahlID = oScannedPayeePartyTradeSettlementPaymentMeansType.PayeeSpecifiedCreditorFinancialInstitution.GermanBankleitzahlID.Value;
                        lSupplierId = DataMethods.glGetDBValue(oClientinfo, "s.SupplierID",
                            "tdBankDataS INNER JOIN tdSuppliers s ON s.SupplierID=tdBankDataS.SupplierID",
                            ZUGFeRDHelper.msGetScanBankDataClause(sCreditorBankAccountID, sCreditorGermanBankleitzahlID, sIBAN).gsClauseAnd("s.InActive=0"),
                            0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (lSupplierId > 0)
                            return lSupplierId;
                    }
                }
            }            
            // The buyer's IDs are compared with the supplier ReferenceNumber here. A match counts
            // only when exactly one active supplier has it, so ambiguous numbers fall through to
            // the next stage.
            List<string> oPossibleSellers = this.GetBuyerTradePartyIds();
            foreach (string sTradePartyId in oPossibleSellers)
            {
                if (!string.IsNullOrWhiteSpace(sTradePartyId))
                {
                    FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", sTradePartyId.gs2Sql() + "=ReferenceNumber AND InActive=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!rs.EOF && rs.RecordCount== 1)
                    {
                        lSupplierId = rs[0].lValue;
                        if (lSupplierId > 0)
                            return lSupplierId;
                    }
                }
            }
            // The seller's IDs are then compared with ReferenceNumber or SupplierNumber, again
            // accepting only a single active match.
            List<string> oPossibleBuyers = this.GetSellerTradePartyIds();
            foreach (string sTradePartyId in oPossibleBuyers)
            {
                if (!string.IsNullOrWhiteSpace(sTradePartyId))
                {
                    FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientinfo, "SupplierID", "tdSuppliers", sTradePartyId.gs2Sql() + " IN (ReferenceNumber,SupplierNumber) AND InActive=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!rs.EOF && rs.RecordCount == 1)
                    {
                        lSupplierId = rs[0].lValue;
                        if (lSupplierId > 0)
                            return lSupplierId;
                    }
                }
            }
            string sTable = "tdAddresses a inner join tdSuppliers s on a.AddressID=s.AddressID";
            List<string> oPossibleSellerNames = this.GetSellerTradePartyNames();
            foreach (string sTradePartyName in oPossibleSellerNames)
            {
                if (!string.IsNullOrWhiteSpace(sTradePartyName))
                {
                    // The name matches Name1 + ' ' + Name2, or one part alone through coalesce
                    // when the joined value is NULL, or ISNULL(Name1, Name2). Example: Name1
                    // "North" and Name2 "Trading" match "North Trading" or "North"; Name1 NULL and
                    // Name2 "Trading" match "Trading".
                    lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, 
                        "s.InActive=0 AND (coalesce(a.Name1 + ' ' + a.Name2,a.Name1,a.Name2)=" + sTradePartyName.gs2Sql() + " OR ISNULL(a.Name1,a.Name2)=" + sTradePartyName.gs2Sql() + ")",
                        0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lSupplierId > 0)
                        return lSupplierId;
                }
            }
            // The last ID stage compares the seller IDs with ReferenceNumber or SupplierNumber
            // through the address join and takes the value the lookup returns, without the
            // single-match rule.
            foreach (string sTradePartyName in oPossibleBuyers)
            {
                if (!string.IsNullOrWhiteSpace(sTradePartyName))
                {
                    lSupplierId = DataMethods.glGetDBValue(oClientinfo, "SupplierID", sTable, 
                        sTradePartyName.gs2Sql() + " IN (ReferenceNumber,SupplierNumber) AND s.InActive=0",
                        0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lSupplierId > 0)
                        return lSupplierId;
                }
            }

            // Duplicate prevention
            lSupplierId = DataMethods.glGetDBValue(oClientinfo, "p.SupplierID", "tdZUGFeRDImport i inner join tdPurchaseOrders p on p.OrderID=i.OrderID", "i.ZugferdInvoiceNumber=" + GetInvoiceNumber().gs2Sql(255), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The final lookup returns the supplier of a purchase order already imported under the
            // same ZugferdInvoiceNumber; its result is returned even when it is 0.
            return lSupplierId;
        }

        /// <summary>
        /// Holt die InvoiceNr des Dokuments
        /// </summary>
        /// <returns></returns>
        public string GetInvoiceNumber()
        {
            // The header ID serves as invoice number for GetDocumentName, the last supplier lookup
            // and the accounting import.
            return CrossIndustryDocumentType.HeaderExchangedDocument.ID.Value;
        }

        /// <summary>
        /// Create im Import von ZUGFeRD Document
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns>Liefert ClientValue für OrderID und Title zurück</returns>
        public int lCreateOrder(ClientInfo oClientInfo, int lSupplier, int lOrderType)
        {
            // Creates a purchase order of lOrderType for lSupplier and fills header, payments,
            // parties, positions, header charges and logistics charges from the document, then
            // raises the SaveOrder event and saves. The purchase order type's Fincancials value
            // decides whether quantities are negated.
            PurchaseOrder oOrder = null;
            oOrder = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, lOrderType,string.Empty,lSupplier,false);
            int lFincancials = DataMethods.glGetDBValue(oClientInfo, "Fincancials",
               "tdPurchaseOrderTypes", "OrderType=" + lOrderType.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lPosCreateErr = 0;
            List<string> oPosCreateWarnings = new List<string>();                        

            // The document ID becomes ReferenceOrderNumber, the first LanguageID the language, and
            // the header notes the HeaderText.
            ExchangedDocumentType oHeader = this.CrossIndustryDocumentType.HeaderExchangedDocument;
            if(oHeader != null)
            {
                if(oHeader.ID != null)
                    oOrder.oMember.set_Prop("ReferenceOrderNumber", oHeader.ID.Value);
                if (oHeader.LanguageID != null && oHeader.LanguageID.Count > 0)
                    oOrder.oMember.set_Prop("Language", ZUGFeRDHelper.sConvertZUGFeRDLanguage(oHeader.LanguageID[0].Value));
                oOrder.oMember.set_Prop("HeaderText", oHeader.sGetIncludedNote());
            }
            if (this.CrossIndustryDocumentType.SpecifiedExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter.Count > 0)
                oOrder.oMember.set_Prop("ReferenceText", this.CrossIndustryDocumentType.SpecifiedExchangedDocumentContext.BusinessProcessSpecifiedDocumentContextParameter[0].ID.Value);

            // MinValue dates fall back to the invoice date for booking and valuta date; the
            // delivery date is taken as returned, MinValue included.
            DateTime dt = InvoiceDate;
            DateTime dtBookingDate = BuyerOrderDate;
            DateTime dt3 = DeliveryDate;
            DateTime dtDueDate = DueDate;
            if (dtBookingDate == DateTime.MinValue)
                dtBookingDate = dt;
            if (dtDueDate == DateTime.MinValue)
                dtDueDate = dt;
            oOrder.oMember.set_Prop("OrderDate", dt);
            oOrder.oMember.set_Prop("BookingDate", dtBookingDate);
            oOrder.oMember.set_Prop("DeliveryDate", dt3);
            oOrder.oMember.set_Prop("ValutaDate", dtDueDate);

            // ZUGFeRDOrderDateSource 1 uses the client's booking date as OrderDate and keeps the
            // invoice date as SupplierDate; 2 uses it as OrderDate and the invoice date as
            // BookingDate; any other value keeps the assignments above.
            int lZUGFeRDOrderDateSource = GeneralProperties.glGetGeneralProperty(oClientInfo, "ZUGFeRDOrderDateSource", null);
            if(lZUGFeRDOrderDateSource == 1)
            {
                oOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
                oOrder.oMember.set_Prop("SupplierDate", dt);
            }
            else if (lZUGFeRDOrderDateSource == 2)
            {
                oOrder.oMember.set_Prop("OrderDate", oClientInfo.oClientProperties.dtBookingDate);
                oOrder.oMember.set_Prop("BookingDate", dt);
            }

            // Payment conditions stored by lGetTradePartyId under ZUGFeRD_PaymentConditions are
            // reused; only when there are none is GetPaymentConditions built from the supplier's
            // default condition.
            string sPaymentConditions = ClientValues.gsGetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions", "");
            ZUGFeRDHelper.PaymentConditions oPayCon = null;
            if(sPaymentConditions.bIsNotNullOrEmpty())
                oPayCon = ZUGFeRDHelper.PaymentConditions.GetInstance(oClientInfo, sPaymentConditions);
            if(oPayCon == null)
            {
                int DefaultPaymentCondition = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplier.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Hole Zahlungsbedingungen
                oPayCon = this.GetPaymentConditions(oClientInfo, DefaultPaymentCondition);
            }
            // Conditions with ID 0 and repeated IDs are skipped through lInsertedCondition.
            // Existing payments are cleared only when the first condition is actually applied, so
            // without usable conditions the order keeps the payments it started with.
            if (oPayCon != null && oPayCon.Conditions.Count > 0)
            {
                bool bFirst = true;
                HashSet<int> lInsertedCondition = new HashSet<int>();
                foreach (ZUGFeRDHelper.PaymentCondition oPayConItem in oPayCon.Conditions)
                {
                    // mehrere Bedingungen mit der selben ID nur einmal übernehmen
                    if (oPayConItem.lConditionID == 0 || lInsertedCondition.Contains(oPayConItem.lConditionID))
                        continue;
                    lInsertedCondition.Add(oPayConItem.lConditionID);
                    PurchaseOrderPayment payment = new PurchaseOrderPayment();
                    
                    if (payment.gbSetPaymentCondition(oClientInfo, oPayConItem.lConditionID))
                    {                        
                        // The first applied condition is marked as default with -1.
                        if (bFirst)
                        {
                            oOrder.Payments.bClear();
                            payment.oMember.set_Prop("IsDefault", -1);
                            bFirst = false;
                        }
                        // A valuta date that differs from the invoice date marks the payment as
                        // fixed-date; a payment sum is copied only when positive, and the
                        // condition text only when lAssigned is not 1.
                        if(oPayConItem.dtValutaDate > DateTime.MinValue)
                        {
                            if(oPayConItem.dtValutaDate != dt)
                                payment.oMember.set_Prop("IsFixedDate", -1);
                            payment.oMember.set_Prop("ValutaDate", oPayConItem.dtValutaDate);
                        }
                        if(oPayConItem.cPaymentSum > decimal.Zero)
                            payment.oMember.set_Prop("PaymentSum", oPayConItem.cPaymentSum);
                        if(oPayConItem.lAssigned != 1)
                            payment.oMember.set_Prop("ConditionDesc", oPayConItem.sConditionDesc);
                        oOrder.Payments.bAdd(payment);
                    }                    
                }
            }
            
            string sCurrUnit = this.CurrUnit;
            SupplyChainTradeTransactionType oSupplyChainTradeTransaction = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction;
            // The currency is taken over only when it exists in tdCurrencies; otherwise the order
            // keeps its own currency.
            if (!string.IsNullOrEmpty(sCurrUnit) && DataMethods.gbDBExists(oClientInfo,"1","tdCurrencies","CurrUnit=" + sCurrUnit.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                oOrder.oMember.set_Prop("CurrUnit", sCurrUnit);

            if (oSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count > 0)
            {
                SupplyChainTradeAgreementType oSupplyChainTradeAgreement = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0];
                TradePartyType oSellerTradeParty = oSupplyChainTradeAgreement.SellerTradeParty;
                ZUGFeRDImport.mSetTradeParty(oOrder.oMember, oSellerTradeParty, string.Empty);
                foreach (TaxRegistrationType scheme in oSellerTradeParty.SpecifiedTaxRegistration)
                {
                    switch (scheme.ID.schemeID)
                    {
                        case "VA":
                            string sVATNumber = scheme.ID.Value;
                            if (!string.IsNullOrEmpty(sVATNumber) && sVATNumber.Length < 16) // Prevention of buffer overflow
                            {
                                oOrder.oMember.set_Prop("VATNumber", sVATNumber);
                                break;
                            }
                            break;
                    }
                }
                // Ship-to goes to the SA fields and ultimate ship-to to the PA fields, both
                // through ZUGFeRDImport.mSetTradeParty.
                TradePartyType oShipToTradeParty = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.ShipToTradeParty;
                ZUGFeRDImport.mSetTradeParty(oOrder.oMember, oShipToTradeParty, "SA");
                TradePartyType oUltimateShipToTradeParty = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.UltimateShipToTradeParty;
                ZUGFeRDImport.mSetTradeParty(oOrder.oMember, oUltimateShipToTradeParty, "PA");
            }                        

            // A reference order stored earlier as a client value wins; otherwise one is searched
            // for by order type and supplier. A found order passes on its ProjectID and, with
            // SalesSetProjectAttributes, the project attributes.
            int lReferenceOrderID = ClientValues.glGetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID", 0);
            if (lReferenceOrderID == 0)
                lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, oOrder.oMember.get_lProp("OrderType", 0), 
                    this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction, lSupplier);
                
            if (lReferenceOrderID > 0)
            {
                    oOrder.oMember.set_Prop("ReferenceOrderID", lReferenceOrderID);
                    int lProjectID = DataMethods.glGetDBValue(oClientInfo, "ProjectID", "tdPurchaseOrders", "OrderID=" + lReferenceOrderID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lProjectID > 0)
                    {
                        oOrder.oMember.set_Prop("ProjectID", lProjectID);
                        if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesSetProjectAttributes", false))
                        {
                            PurchaseOrderMethods.gbSetProjectAttributes(oClientInfo, oOrder);
                        }
                    }                        
            }

            // Einzelpositionen
            int lPosIndex = 0;
            // This is the document's own header allowance list. Matched entries are removed from
            // it below, so after the call the document has lost those elements, and only the
            // remaining ones are handled as header positions.
            List<TradeAllowanceChargeType> oHeaderAllowanceCharges = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeAllowanceCharge;
            decimal cPositionNet = decimal.Zero;
            foreach(SupplyChainTradeLineItemType oSupplyChainTradeLineItem in oSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
            {
                TradeProductType oTradeProduct = oSupplyChainTradeLineItem.SpecifiedTradeProduct;
                int lPosType = 0;
                int lTempProductId = 0;
                int lAlternativeArticleId = 0;
                // The product lookup also yields the position type and an alternative article ID;
                // a line whose position cannot be created is skipped without advancing lPosIndex.
                int lProductId = ZUGFeRDHelper.lGetProductId(oClientInfo, oTradeProduct, ZUGFeRDEnums.wfOrderType.Purchase, lSupplier,
                    out lPosType, out lAlternativeArticleId);
                string sPosValue = null;
                if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, lProductId, lPosType, out lPosCreateErr))
                    continue;
                
                PurchaseOrderPos oPos = oOrder.Positions.get_oItem(lPosIndex);

                // lPosIndex counts the positions created so far and is the index at which the next
                // position is created.
                lPosIndex++;
                ZUGFeRDImport.mSetMainPosProperty(oClientInfo, ZUGFeRDEnums.wfOrderType.Purchase, oPos.oMember, lReferenceOrderID, lProductId);
                sPosValue = oSupplyChainTradeLineItem.AssociatedDocumentLineDocument.sGetTotalContent();
                oPos.oMember.set_Prop("PosText", sPosValue);
                if (lPosType == (int)ZUGFeRDEnums.wfPosType.Text)
                {
                    // wenn Textbaustein ungefüllt ist den Positionstitel setzen
                    oPos.oMember.set_Prop("PosNumber", string.Empty);
                    // For text positions, short plain texts (at most 50 characters, without '<')
                    // move into Name1 and PosText is cleared; longer texts or texts containing '<'
                    // stay in PosText.
                    if (sPosValue.Length <= 50 && !sPosValue.Contains("<"))
                    {
                        oPos.oMember.set_Prop("Name1", sPosValue);
                        oPos.oMember.set_Prop("PosText", string.Empty);
                    }
                }
                else
                {
                    oPos.oMember.set_Prop("Discount", 0);
                    ZUGFeRDImport.mSetNames(oPos.oMember, oTradeProduct.Name);
                    // A unit derived from the billed quantity's code is set only when the position
                    // has no unit yet.
                    string sUnit = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeDelivery.BilledQuantity.unitCode;
                    sUnit = ZUGFeRDHelper.QuantityCodes.sGetUnitFromQuantityUnitCode(sUnit);
                    if(!string.IsNullOrEmpty(sUnit))
                    {
                        if (string.IsNullOrEmpty(oPos.oMember.get_sProp("Unit", "")))
                            oPos.oMember.set_Prop("Unit", sUnit);

                    }
                    decimal cQuantity = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeDelivery.BilledQuantity.Value;
                    // The quantity is negated when the purchase order type's Fincancials value is
                    // positive, mirroring the export.
                    if (lFincancials > 0)
                        cQuantity = -cQuantity;
                    decimal cGrossPrice = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeAgreement.GetGrossTradePrice();
                    decimal cNetPrice = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeAgreement.GetNetTradePrice();
                    decimal cLineTotalAmount = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation.GetLineTotalAmount();

                    ZUGFeRDImport.mSetPosPrice(oClientInfo, oPos.oMember, cGrossPrice, cQuantity);
                    ZUGFeRDImport.mCreateVariants(oClientInfo, oPos, oTradeProduct.IncludedReferencedProduct, lProductId, lSupplier, lAlternativeArticleId);                    

                    // Steuereinträge prüfen
                    if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeSettlement.ApplicableTradeTax, oPos.oMember.get_lProp("TaxKey", 0)))
                        oPosCreateWarnings.Add(oPos.oMember.get_sProp("PosNumber", ""));

                    // oRetourPos keeps the product position while oPos moves on to positions
                    // created for allowances and charges. For Normal and Noncalc lines, bSum lets
                    // the first discount be stored on the product position itself, and the line
                    // total is added to cPositionNet.
                    PurchaseOrderPos oRetourPos = oPos;
                    bool bSum = false;
                    if (lPosType == (int)ZUGFeRDEnums.wfPosType.Normal
                        || lPosType == (int)ZUGFeRDEnums.wfPosType.Noncalc)
                    {
                        bSum = true;
                        // The delivery note date is preferred; otherwise the first actual delivery
                        // event is used, and a MinValue result sets nothing.
                        DateTime dtDeliveryDate = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeDelivery.DeliveryNoteReferencedDocument.GetIssueDateTime();
                        if (dtDeliveryDate == DateTime.MinValue)
                        {
                            if (oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent.Count > 0)
                                dtDeliveryDate = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeDelivery.ActualDeliverySupplyChainEvent[0].Item.dtGetDate();
                        }
                        if (dtDeliveryDate > DateTime.MinValue)
                            oPos.oMember.set_Prop("DeliveryDate", dtDeliveryDate);

                        cPositionNet += cLineTotalAmount;
                    }
                  
                    foreach (TradePriceType oGrossPrice in oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeAgreement.GrossPriceProductTradePrice)
                    {
                        // A zero basis quantity is treated as price unit 1.
                        decimal cPriceUnit = oGrossPrice.BasisQuantity.Value;
                        if (cPriceUnit == 0)
                            cPriceUnit = 1;
                        oRetourPos.oMember.set_Prop("PriceUnit", cPriceUnit);
                        foreach (TradeAllowanceChargeType oTradeAllowanceCharge in oGrossPrice.AppliedTradeAllowanceCharge)
                        {
                            // When an allowance has no percent but gross and net price differ, the
                            // percent is derived as 100 × (1 − net/gross). Example: gross 50.00
                            // and net 45.00 give 10; a gross price of 0 leaves it at 0.
                            decimal cDiscount =  DataTypeFunctions.gcCCur(oTradeAllowanceCharge.CalculationPercent.Value);
                            if(cDiscount == decimal.Zero)
                            {
                                if (cGrossPrice != cNetPrice && cGrossPrice != decimal.Zero)
                                {
                                    cDiscount = DataTypeFunctions.gcCCur(100 * (decimal.One - cNetPrice / cGrossPrice));
                                }
                            }
                            // A non-zero percent is stored on the product position's Discount once
                            // per line; every further one becomes its own Sum position. A zero
                            // percent produces a Normal position carrying the amount, negated for
                            // allowances.
                            if (cDiscount != decimal.Zero)
                            {
                                lPosType = (int)ZUGFeRDEnums.wfPosType.Sum;
                                if (bSum)
                                {
                                    oRetourPos.oMember.set_Prop("Discount", cDiscount);
                                    bSum = false;
                                    continue;
                                }
                            }
                            else
                                lPosType = (int)ZUGFeRDEnums.wfPosType.Normal;

                            if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, lPosType, out lPosCreateErr))
                                continue;                            
                            
                            oPos = oOrder.Positions.get_oItem(lPosIndex);
                            lPosIndex++;
                            oPos.oMember.set_Prop("name1", oTradeAllowanceCharge.Reason.Value);
                            decimal cActualAmount = decimal.Zero;
                            foreach (AmountType oActualAmount in oTradeAllowanceCharge.ActualAmount)
                                cActualAmount += oActualAmount.Value;
                            bool bChargeIndicator = oTradeAllowanceCharge.ChargeIndicator.Item;
                            if (lPosType == (int)ZUGFeRDEnums.wfPosType.Normal)
                            {
                                if (!bChargeIndicator)
                                    cActualAmount *= -1;
                            }
                            else
                            {
                                oPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.Pos);
                                oPos.oMember.set_Prop("PosType", ZUGFeRDEnums.wfPosType.Sum);
                                if (bChargeIndicator)
                                    oPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
                                else
                                    oPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.Discount);
                            }                           
                            
                            // The amount is priced with the product line's quantity and price
                            // unit; the new position's tax is checked against the allowance's
                            // category tax, and a mismatch is recorded as a warning.
                            ZUGFeRDImport.mSetPosPrice(oClientInfo, oPos.oMember, cActualAmount, cQuantity, cPriceUnit);
                            // Steuereinträge prüfen
                            if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oTradeAllowanceCharge.CategoryTradeTax, oPos.oMember.get_lProp("TaxKey", 0)))
                                oPosCreateWarnings.Add(oPos.oMember.get_sProp("PosNumber", ""));
                            oPos.oMember.set_Prop("Discount", cDiscount);
                        }
                    }

                    // auftragsbezogene Kosten extrahieren
                    int i = 0;
                    // A header allowance whose BasisAmount equals the running net of all product
                    // lines so far, or this line's total, becomes a Sum position right after this
                    // line. Example: a line total of 200.00 and a header allowance with basis
                    // 200.00 gives a Pos discount; a basis equal to the running net gives All.
                    while (i < oHeaderAllowanceCharges.Count)
                    {
                        TradeAllowanceChargeType oTradeAllowanceCharge = oHeaderAllowanceCharges[i];
                        decimal cBasisAmount = decimal.Zero;
                        if (oTradeAllowanceCharge.BasisAmount != null)
                        {
                            cBasisAmount = oTradeAllowanceCharge.BasisAmount.Value;
                        }
                        if (cBasisAmount == cPositionNet || cBasisAmount == cLineTotalAmount)
                        {
                            if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0,
                                (int)ZUGFeRDEnums.wfPosType.Sum, out lPosCreateErr))
                            {
                                i++;
                                continue;
                            }
                            oPos = oOrder.Positions.get_oItem(lPosIndex);
                            lPosIndex++;
                            decimal cActualAmount = decimal.Zero;
                            foreach (AmountType oActualAmount in oTradeAllowanceCharge.ActualAmount)
                                cActualAmount += oActualAmount.Value;
                            bool bChargeIndicator = false;
                            if (oTradeAllowanceCharge.ChargeIndicator != null)
                            {
                                bChargeIndicator = oTradeAllowanceCharge.ChargeIndicator.Item;
                            }
                            if (bChargeIndicator)
                            {
                                oPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
                            }
                            else
                            {
                                // Allowances are negated, and the amount is added to cPositionNet
                                // so that a later header entry based on the reduced net can still
                                // match.
                                cActualAmount *= -1;                                
                            }
                            cPositionNet += cActualAmount;
                            oPos.oMember.set_Prop("name1", oTradeAllowanceCharge.Reason.Value);
                            ZUGFeRDImport.mSetPosPrice(oClientInfo, oPos.oMember, cActualAmount, 1);
                            decimal cDiscount = oTradeAllowanceCharge.CalculationPercent.Value;
                            oPos.oMember.set_Prop("Discount", cDiscount);
                            if (cBasisAmount == cLineTotalAmount)
                            {
                                oPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.Pos);
                            }
                            else
                            {
                                oPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.All);
                            }                            
                            // At most one header entry is consumed per line item: it is removed
                            // from the list and the search ends.
                            oHeaderAllowanceCharges.RemoveAt(i);
                            break;
                        }
                        i++;
                    }
                }
            }
            
            // Header-Werte verarbeiten
            bool bSumProcessed = false;
            // Header allowances and charges still left become positions after all lines: zero
            // amounts are skipped, allowances are negated, and the first entry whose basis equals
            // cPositionNet becomes a Sum position.
            foreach (TradeAllowanceChargeType oTradeAllowanceCharge in oHeaderAllowanceCharges)
            {
                decimal cActualAmount = decimal.Zero;
                foreach (AmountType oActualAmount in oTradeAllowanceCharge.ActualAmount)
                    cActualAmount += oActualAmount.Value;
                if (cActualAmount == decimal.Zero)
                    continue;
                bool bChargeIndicator = false;
                if (oTradeAllowanceCharge.ChargeIndicator != null)
                {
                    bChargeIndicator = oTradeAllowanceCharge.ChargeIndicator.Item;
                }
                if (!bChargeIndicator)
                {                    
                    cActualAmount *= -1;
                }

                int lPosType = (int)ZUGFeRDEnums.wfPosType.Normal;
                decimal cBasisAmount = decimal.Zero;
                if (oTradeAllowanceCharge.BasisAmount != null)
                {
                    cBasisAmount = oTradeAllowanceCharge.BasisAmount.Value;
                }
                if (cBasisAmount == cPositionNet && !bSumProcessed)
                {
                    lPosType = (int)ZUGFeRDEnums.wfPosType.Sum;
                    bSumProcessed = true;
                }


                if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, lPosType, out lPosCreateErr))
                    continue;
                PurchaseOrderPos oPos = oOrder.Positions.get_oItem(lPosIndex);
                lPosIndex++;
                oPos.oMember.set_Prop("name1", oTradeAllowanceCharge.Reason.Value);
                ZUGFeRDImport.mSetPosPrice(oClientInfo, oPos.oMember, cActualAmount, 1);
                if (bSumProcessed)
                {
                    if (bChargeIndicator)
                    {
                        oPos.oMember.set_Prop("DiscountType", ZUGFeRDEnums.wfPosDiscountType.ExtraCharge);
                    }
                    oPos.oMember.set_Prop("DiscountCalcType", ZUGFeRDEnums.wfPosDiscountCalcType.All);
                    decimal cDiscount = oTradeAllowanceCharge.CalculationPercent.Value;
                    oPos.oMember.set_Prop("Discount", cDiscount);
                }
                else
                {
                    // Steuereinträge prüfen
                    if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oTradeAllowanceCharge.CategoryTradeTax, oPos.oMember.get_lProp("TaxKey", 0)))
                        oPosCreateWarnings.Add(oPos.oMember.get_sProp("PosNumber", ""));
                }
            }
            
            // das sind in der Regel die Frachtkosten, bzw. Handling-Costs/'gebühren'
            foreach (LogisticsServiceChargeType oLogisticsServiceCharge in oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedLogisticsServiceCharge)
            {
                // Logistics service charges become Normal positions with quantity 1 and their
                // description as name; their applied tax is checked like the other positions.
                if (!ZUGFeRDImport.mbCreateNewPosition(oClientInfo, oOrder, ZUGFeRDEnums.wfOrderType.Purchase, lPosIndex, 0, (int)ZUGFeRDEnums.wfPosType.Normal, out lPosCreateErr))
                    continue;
                PurchaseOrderPos oPos = oOrder.Positions.get_oItem(lPosIndex);
                lPosIndex++;
                oPos.oMember.set_Prop("name1", oLogisticsServiceCharge.GetDescription());
                decimal cAppliedAmount = decimal.Zero;
                foreach (AmountType oAppliedAmount in oLogisticsServiceCharge.AppliedAmount)
                    cAppliedAmount += oAppliedAmount.Value;
                ZUGFeRDImport.mSetPosPrice(oClientInfo, oPos.oMember, cAppliedAmount, 1);
                // Steuereinträge prüfen
                if (!ZUGFeRDHelper.bValidatePositionTax(oClientInfo, oLogisticsServiceCharge.AppliedTradeTax, oPos.oMember.get_lProp("TaxKey", 0)))
                    oPosCreateWarnings.Add(oPos.oMember.get_sProp("PosNumber", ""));
            }

            // Positions with tax mismatches are collected by number and written into the order's
            // MemoText, e.g. ending in ": 3,7" for two positions.
            if (oPosCreateWarnings.Count > 0)
            {
                string sWarning = Dictionary.gsTranslate(oClientInfo, "Die Daten wurden importiert") + ". " + StringFunctions.vbCr();
                if (oPosCreateWarnings.Count == 1)
                    sWarning += Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Position");
                else 
                    sWarning += Dictionary.gsTranslate(oClientInfo, "Bitte prüfen Sie die Steuer für die folgende Positionen");
                sWarning += ": " + string.Join(",", oPosCreateWarnings);                
                oOrder.oMember.set_Prop("MemoText",sWarning);
            }
            // The warning count and the error from the last mbCreateNewPosition call are left in
            // client values for the caller.
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsWarnings", oPosCreateWarnings.Count);
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", lPosCreateErr);

            // Listeners of the Zugferd/SaveOrder after-event receive the order, the order type and
            // the document before the order is saved.
            DynamicObject o = new DynamicObject();
            o.set_Prop("Order", oOrder.oMember);
            o.set_Prop("OrderType", ZUGFeRDEnums.wfOrderType.Purchase);
            o.set_Prop("ZugferdDocument", this.mDocument);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Zugferd", "SaveOrder", "", o);
            // If saving with true returns no positive ID, saving is repeated with false; that
            // second result is returned as is, so callers have to treat values of 0 or less as
            // failure.
            int lOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, true);
            if (lOrderID <= 0)
            {
                lOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, false);
            }
            return lOrderID;
        }

        public string GetDocumentName()
        {
            // The name is "<first header name>: <invoice number>" when a non-empty name exists;
            // otherwise it is the invoice number alone.
            if (this.CrossIndustryDocumentType.HeaderExchangedDocument.Name.Count > 0
                && !string.IsNullOrEmpty(this.CrossIndustryDocumentType.HeaderExchangedDocument.Name[0].Value))
                return this.CrossIndustryDocumentType.HeaderExchangedDocument.Name[0].Value + ": " + GetInvoiceNumber();
            else
                return GetInvoiceNumber();
        }

        /// <summary>
        /// Ermittelt den Lieferanten und legt Referenzauftrag, Verkäufer, Zahlungsbedingungen und Dokumentname in den ClientValues ab.
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="lOrderType"></param>
        /// <returns>ID des Lieferanten</returns>
        public int lGetTradePartyId(ClientInfo oClientInfo, ZUGFeRDEnums.wfOrderType lOrderType)
        {
            int lReferenceOrderID = 0;
            // The supplier is resolved through ZUGFeRDHelper.lGetSupplierId; the reference order
            // and the supplier's default payment condition are looked up only for a found
            // supplier, otherwise both stay 0.
            int lSupplier = ZUGFeRDHelper.lGetSupplierId(oClientInfo, this);
            
            int lPaymentConditionID = 0;
            if (lSupplier != 0)
            {
                lReferenceOrderID = ZUGFeRDHelper.lGetReferenceOrderID(oClientInfo, 5, this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction, lSupplier);
                lPaymentConditionID = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplier.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            ZUGFeRDHelper.PaymentConditions oPayCon = GetPaymentConditions(oClientInfo, lPaymentConditionID);
            ZUGFeRDHelper.TradePartyType oSellerParty = new ZUGFeRDHelper.TradePartyType(this.GetSellerTradeParty());

            // lCreateOrder reads ZUGFeRD_ReferenceOrderID and ZUGFeRD_PaymentConditions back
            // later, and the position error counter is reset to 0 for the next import.
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_ReferenceOrderID",lReferenceOrderID);
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_SellerTradePartyNames", oSellerParty.ToXmlString());
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_PaymentConditions",oPayCon.ToXmlString());
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_HeaderExchangedDocument", GetDocumentName());
            ClientValues.gbSetClientValue(oClientInfo, "ZUGFeRD_CreatedPositionsErr", 0);

            return lSupplier;
        }

        /// <summary>
        /// Writes a temporary accounting import header and one row per non-zero line item, after
        /// deleting earlier temporary rows of the same scope, and returns the new header ID.
        /// Archiving the XML and handling each line run inside try/catch, so their errors are
        /// logged and do not stop the import.
        /// </summary>
        public int lProcessZUGFeRDAccountingImport(ClientInfo oClientInfo, string sUser
            , int lSupplierID, int lDocumentID, int lMailID)
        {
            string sInvoiceNumber = string.Empty;

            try
            {
                // '*' is removed from the invoice number before it is used in the file name and as
                // OrigOrderNumber.
                sInvoiceNumber = GetInvoiceNumber().Replace("*", "");
                // archive zug-ferd file            
                if (lMailID == 0 && GeneralProperties.gbGetGeneralProperty(oClientInfo, "LogZUGFeRDImport", false))
                {
                    // File speichern

                    string sDocPath = oClientInfo.sDocPath;
                    string sDatabase = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
                    // The archive folder lies below the client's document path, in a subfolder
                    // named with the encrypted database name. The file name adds the invoice
                    // number, split at invalid file name characters and joined with '_', plus
                    // DateTime.Now.Ticks; e.g. "R/1" gives "ZUGfERD_R_1_<ticks>.xml".
                    string sFolder = System.IO.Path.Combine(sDocPath, StringFunctions.gsEncryptString(sDatabase), "ZUGFeRDImport");
                    string sFileInvoiceNumber = string.Join("_", sInvoiceNumber.Split(System.IO.Path.GetInvalidFileNameChars()));
                    string sFileName = System.IO.Path.Combine(sFolder, "ZUGfERD_" + sFileInvoiceNumber + "_" + DateTime.Now.Ticks + ".xml");
                    if (!FileSystem.FolderExists(sFolder))
                        FileSystem.CreateFolder(sFolder);
                    if (FileSystem.FolderExists(sFolder))
                    {
                        // An existing file of the same name is deleted before writing.
                        if (FileSystem.FileExists(sFileName))
                            FileSystem.DeleteFile(sFileName, false);
                        bWrite(sFileName);
                    }
                }

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString());
            }
            // MinValue booking and due dates fall back to the invoice date, as in lCreateOrder.
            DateTime dtDate = InvoiceDate;
            DateTime dtBookingDate = BuyerOrderDate;
            DateTime dtDeliveryDate = DeliveryDate;
            DateTime dtDueDate = DueDate;
            if (dtBookingDate == DateTime.MinValue)
                dtBookingDate = dtDate;
            if (dtDueDate == DateTime.MinValue)
                dtDueDate = dtDate;

            DynamicObject oTempAccountingImport = new DynamicObject();
            oTempAccountingImport.set_Prop("DocumentID", lDocumentID);
            oTempAccountingImport.set_Prop("SupplierID", lSupplierID);
            oTempAccountingImport.set_Prop("DocumentDate", dtDate);
            oTempAccountingImport.set_Prop("BookingDate", dtBookingDate);
            oTempAccountingImport.set_Prop("OrigOrderNumber", sInvoiceNumber);
            oTempAccountingImport.set_Prop("BookingText", "ZUGFeRD EK-Beleg " + sInvoiceNumber);
            if (lMailID > 0)
                oTempAccountingImport.set_Prop("MailID", lMailID);
            int lPaymentConditionID = 0;
            if(lSupplierID > 0)
            {
                // For a known supplier, its default impersonal account and default payment
                // condition are stored.
                oTempAccountingImport.set_Prop("ImpersonalAccountID", DataMethods.glGetDBValue(oClientInfo, "DefaultImpersonalAccountID", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient));
                lPaymentConditionID = DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lSupplierID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                oTempAccountingImport.set_Prop("PaymentConditionID", lPaymentConditionID);
            }
                
            string sCurrUnit = this.CurrUnit;
            SupplyChainTradeTransactionType oSupplyChainTradeTransaction = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction;
            if (!string.IsNullOrEmpty(sCurrUnit) && DataMethods.gbDBExists(oClientInfo, "1", "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                oTempAccountingImport.set_Prop("CurrUnit", sCurrUnit);
            if (oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.PaymentReference != null && oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.PaymentReference.Count > 0)
                oTempAccountingImport.set_Prop("idcDtaRefNr", oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.PaymentReference[0].Value);
            string sPaymentMeansTypeCode=null;
            if (oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null)
            {
                if (oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Count>0)
                {
                    PaymentMeansCodeType phpuPaymentMeansCode = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
                    if (phpuPaymentMeansCode != null)
                        sPaymentMeansTypeCode = phpuPaymentMeansCode.Value;
                }
            }
            // The first condition derived from the payment terms whose ID differs from the
            // supplier default replaces it; if every condition equals the default, the default
            // stays.
            ZUGFeRDHelper.PaymentConditions oPayCon = new ZUGFeRDHelper.PaymentConditions(oClientInfo, dtBookingDate, oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradePaymentTerms, lPaymentConditionID, sPaymentMeansTypeCode);            
            if (oPayCon.Conditions.Count > 0)
            {
                foreach(ZUGFeRDHelper.PaymentCondition item in oPayCon.Conditions)
                {
                    if(item.lConditionID != lPaymentConditionID)
                    {
                        oTempAccountingImport.set_Prop("PaymentConditionID", item.lConditionID);
                        break;
                    }
                }
            }
            if (oSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement.Count > 0)
            {
                SupplyChainTradeAgreementType oSupplyChainTradeAgreement = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement[0];
                // Empfänger
                TradePartyType oTradeParty = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.UltimateShipToTradeParty;
                // The ultimate ship-to party is preferred; otherwise the seller fills the header
                // address fields.
                if (oTradeParty != null)
                    ZUGFeRDImport.mSetTradeParty(oTempAccountingImport, oTradeParty, string.Empty);
                else
                    ZUGFeRDImport.mSetTradeParty(oTempAccountingImport, oSupplyChainTradeAgreement.SellerTradeParty, string.Empty);                

                decimal cTotalAmount = decimal.Zero;
                // Only totals without a currency or in the invoice currency are added, as in
                // GrandTotalAmount; TotalAmount is set only when an agreement exists.
                foreach (AmountType oAmount in oSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation.GrandTotalAmount)
                {
                    // Wird das Gesamtergebnis ausgewiesen, nicht falsche Währungen auslesen
                    if (oAmount.currencyID == null || oAmount.currencyID == sCurrUnit)
                        cTotalAmount += oAmount.Value;
                }
                oTempAccountingImport.set_Prop("TotalAmount", cTotalAmount);
            }
            string sTable;
            // Earlier rows of the same scope are deleted first: without a mail, all temporary
            // imports of this user with no MailID; with a mail, the one for this mail and
            // document. Positions are deleted before headers because they are selected through the
            // header IDs.
            if (lMailID == 0) // import from account card not electronic invoices from DocumentImport
                sTable = "(MailID IS NULL OR MailID=0) AND UserInitials=" + sUser.gs2Sql();
            else
                sTable = "MailID=" + lMailID.ToString() + " AND DocumentID=" + lDocumentID.ToString();
            DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID IN (SELECT TempAccountingImportID FROM tdZUGFeRDTempAccountingImport WHERE "+ sTable + ")");
            DataMethods2.glDBDelete(oClientInfo, "tdZUGFeRDTempAccountingImport", sTable);
            int lTempAccountingImportID = RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImport");
            oTempAccountingImport.set_Prop("TempAccountingImportID", lTempAccountingImportID);
            oTempAccountingImport.set_Prop("UserInitials", sUser);
            string sSQL = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oTempAccountingImport, "tdZUGFeRDTempAccountingImport");
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            foreach(SupplyChainTradeLineItemType oSupplyChainTradeLineItem in this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.IncludedSupplyChainTradeLineItem)
            {
                try
                {
                    TradeProductType oTradeProduct = oSupplyChainTradeLineItem.SpecifiedTradeProduct;
                    DynamicObject oEVLTransImportPos = new DynamicObject();
                    if (oTradeProduct.Name.Count > 0)
                    {
                        oEVLTransImportPos.set_Prop("PosName",oTradeProduct.Name[0].Value);
                        // Position names are cut to 100 characters.
                        if (oEVLTransImportPos.get_sProp("PosName", "").Length > 100) // Prevention of buffer overflow
                            oEVLTransImportPos.set_Prop("PosName", oEVLTransImportPos.get_sProp("PosName", "").gsLeft(100));
                    }
                    oEVLTransImportPos.set_Prop("TaxPercent", ZUGFeRDImport.cGetTaxRate(oClientInfo, oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeSettlement.ApplicableTradeTax));
                    // The line's tax percent determines the position's tax key.
                    oEVLTransImportPos.set_Prop("TaxKey", ZUGFeRDMethods.gsGetTaxKey(oClientInfo, oEVLTransImportPos.get_cProp("TaxPercent", decimal.Zero)));
                    decimal cAmount = oSupplyChainTradeLineItem.SpecifiedSupplyChainTradeSettlement.SpecifiedTradeSettlementMonetarySummation.GetLineTotalAmount();
                    oEVLTransImportPos.set_Prop("Amount", cAmount);
                    // Lines with amount 0 are not inserted.
                    if (oEVLTransImportPos.get_cProp("Amount", decimal.Zero) != decimal.Zero)
                    {
                        oEVLTransImportPos.set_Prop("TempAccountingImportPosID", RecordID.glGetNextRecordID(oClientInfo, "tdZUGFeRDTempAccountingImportPos"));
                        oEVLTransImportPos.set_Prop("TempAccountingImportID", lTempAccountingImportID);
                        sSQL = DynamicObjectTools.gsBuildInsertExpression(oClientInfo, oEVLTransImportPos, "tdZUGFeRDTempAccountingImportPos");
                        DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent("ProcessZUGFeRDAccountingImport: "+ex.ToString());
                }
            }

            {
                // The tax percent that occurs on most positions is moved to the header: the header
                // gets its key, and positions with that key have theirs set to NULL, so only
                // differing positions keep one. Example: three rows at 19 and one at 7 give the
                // header the key for 19, and only the 7 row keeps its key.
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 TaxPercent", "tdZUGFeRDTempAccountingImportPos", "TempAccountingImportID=" + lTempAccountingImportID.ToString(),
                                    "TaxPercent", "Count(*) DESC", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                
                if (rs.RecordCount > 0)
                {
                    string sTaxKey = ZUGFeRDMethods.gsGetTaxKey(oClientInfo, rs.get_Item("TaxPercent").cValue);
                    if (sTaxKey.Length > 0)
                    {
                        DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImport", "TaxKey=" + sTaxKey.gs2Sql(), "TempAccountingImportID=" + lTempAccountingImportID.ToString());
                        DataMethods2.glDBUpdate(oClientInfo, "tdZUGFeRDTempAccountingImportPos", "TaxKey=NULL", "TempAccountingImportID=" + lTempAccountingImportID.ToString() + " AND TaxKey=" + sTaxKey.gs2Sql());
                    }
                }
            }
            return lTempAccountingImportID;
        }

        /// <summary>
        /// Holt das Zahlungsbedingungsobjekt
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lDefaultPaymentCondition"></param>
        /// <returns></returns>
        public ZUGFeRDHelper.PaymentConditions GetPaymentConditions(ClientInfo oClientInfo, int lDefaultPaymentCondition)
        {
            // Only the first payment means' TypeCode is passed on, and the terms are read relative
            // to InvoiceDate, whereas lProcessZUGFeRDAccountingImport uses the booking date.
            string sPaymentMeansTypeCode = null;
            if (this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans != null)
            {
                if (this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans.Count > 0)
                {
                    PaymentMeansCodeType phpuPaymentMeansCode = this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradeSettlementPaymentMeans[0].TypeCode;
                    if (phpuPaymentMeansCode != null)
                        sPaymentMeansTypeCode = phpuPaymentMeansCode.Value;
                }
            }
            return new ZUGFeRDHelper.PaymentConditions(oClientInfo, InvoiceDate, 
                this.CrossIndustryDocumentType.SpecifiedSupplyChainTradeTransaction.ApplicableSupplyChainTradeSettlement.SpecifiedTradePaymentTerms, lDefaultPaymentCondition, sPaymentMeansTypeCode);
        }

        /// <summary>
        /// Fügt eine Notiz im Dokumentkopf hinzu
        /// </summary>
        /// <param name="sNote"></param>
        public void AddHeaderNote(string sNote)
        {
            // Null or empty notes are ignored; any other note is appended after the existing
            // header notes.
            if(sNote.bIsNotNullOrEmpty())
            {
                NoteType note = new NoteType(sNote);
                this.CrossIndustryDocumentType.HeaderExchangedDocument.IncludedNote.Add(note);
            }
        }

        /// <summary>
        /// Add file to Order
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lOrderID"></param>
        public void AddOrderDocuments(ClientInfo oClientInfo, int lOrderID)
        {            
        }
    }
}
