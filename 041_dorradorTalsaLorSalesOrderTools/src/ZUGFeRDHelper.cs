/*
 * Converts sales-order, product, contact, address, tax, payment and bank data from the database
 * into the values and codes an electronic invoice needs, and maps some of those codes back to
 * internal units, languages, tax keys and records. Most members are static and take a ClientInfo,
 * query through DataMethods, and return a plain value, a Recordset or a DynamicObject filled from
 * the first row found, or an empty one. mRecalcOrder writes recalculated Price, PriceS and
 * DiscountS values onto each order position. OrderMonetarySummation then reads Turnover and
 * DiscountS from the positions and totals them per tax key. TradePartyType and PaymentConditions
 * round-trip through XML strings with XmlSerializer, and DateTimeType formats and parses through
 * the shared oCulture.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Base.Updates.Products;
using dorrador.TalsaLor.Sales.Orders;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml;
using dorrador.TalsaLor.Purchase.Orders;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;


namespace dorrador.TalsaLor.Sales.OrderTools
{
    public static partial class ZUGFeRDHelper
    {
        /// <summary>
        /// Culture shared by every DateTimeType parse and format call, so dates are read and
        /// written with the same fixed culture whatever the thread culture is; it is a public
        /// static field, so a reassignment affects every later call.
        /// </summary>
        public static CultureInfo oCulture = CultureInfo.CreateSpecificCulture("de-DE");

        /// <summary>
        /// Totals the non-deleted positions of a sales order per tax key, so each key ends up with
        /// one OrderPos carrying the summed Turnover and DiscountS of all positions that use that
        /// key.
        /// </summary>
        internal class OrderMonetarySummation
        {
            /// <summary>
            /// Keyed by tax key; each value is the accumulator for that key, and keys appear in the
            /// order the first position using them was met.
            /// </summary>
            public Dictionary<int, OrderPos> MonetarySummation = new Dictionary<int, OrderPos>();

            /// <summary>
            /// Leaves the dictionary from the field initializer empty, for callers that fill it
            /// themselves.
            /// </summary>
            public OrderMonetarySummation()
            {
            }

            /// <summary>
            /// Walks oOrder.Positions once; positions are read only, nothing on the order is
            /// changed.
            /// </summary>
            public OrderMonetarySummation(SalesOrder oOrder)
            {
                // Replaces the dictionary from the field initializer, so every instance built from
                // an order starts with no keys.
                MonetarySummation = new Dictionary<int, OrderPos>();
                foreach (SalesOrderPos oPos in oOrder.Positions)
                {
                    // Any nonzero PosDeleted value marks the position as deleted, and it adds
                    // nothing to any total.
                    if (oPos.oMember.get_lProp("PosDeleted", 0) != 0)
                    {
                        continue;
                    }
                    // Only PosType 1, 2, 3 and 5 are summed; every other type, including the type
                    // 7 that mRecalcOrder treats as opening a level, is ignored here.
                    switch (oPos.oMember.get_lProp("PosType", 0))
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 5:
                            {
                                int lTaxKey = oPos.oMember.get_lProp("TaxKey", 0);
                                decimal cTurnover = oPos.oMember.get_cProp("Turnover", decimal.Zero);
                                decimal cDiscountS = oPos.oMember.get_cProp("DiscountS", decimal.Zero);
                                // Note the argument order: turnover comes before the discount in
                                // the OrderPos constructor, while the fields are assigned the
                                // other way round inside it.
                                OrderPos value2 = new OrderPos(lTaxKey, cTurnover, cDiscountS);
                                OrderPos value = null;
                                // The first position of a key is stored as is and later positions
                                // are added onto that same object. Example: positions with tax key
                                // 1 having Turnover 100 and DiscountS -5, then Turnover 50 and
                                // DiscountS 0, give one entry for key 1 with Turnover 150 and
                                // DiscountS -5.
                                if (MonetarySummation.TryGetValue(lTaxKey, out value))
                                {
                                    value.DiscountS += value2.DiscountS;
                                    value.Turnover += value2.Turnover;
                                }
                                else
                                {
                                    MonetarySummation.Add(lTaxKey, value2);
                                }

                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Plain accumulator for one tax key; OrderMonetarySummation mutates DiscountS and Turnover
        /// in place as further positions arrive.
        /// </summary>
        internal class OrderPos
        {
            public int TaxKey;
            public decimal DiscountS;
            public decimal Turnover;

            public OrderPos(int lTaxKey, decimal cTurnover, decimal cDiscountS)
            {
                TaxKey = lTaxKey;
                DiscountS = cDiscountS;
                Turnover = cTurnover;
            }
        }

        internal partial class ReferencedProductType
        {
            /// <summary>
            /// Product identification for one variant position: a name, an optional description and
            /// an optional identifier pair, all read-only after construction and left at their
            /// defaults when no variant data is found.
            /// </summary>
            private KeyValuePair<string, string> globalID;

            private string name;

            private string description;

            /// <summary>
            /// Defaults to a pair with null key and value; the constructor only sets it when some
            /// EAN value is found, with the key that lGetVariantID later checks for.
            /// </summary>
            public KeyValuePair<string, string> GlobalID => globalID;

            public string Name => name;

            public string Description => description;

            /// <summary>
            /// Only acts when the variant row has a positive VariantID and that ID exists in
            /// tdProductVariants; otherwise Name, Description and GlobalID stay unset.
            /// Customer-specific data from tdProductCustomerVariants for the product, variant and
            /// customer takes priority over the general variant data.
            /// </summary>
            public ReferencedProductType(ClientInfo oClientInfo, int lCustomerID, SalesOrderPos oPos, SalesOrderPosVar oPosVariants)
            {
                int lProp = oPosVariants.oMember.get_lProp("VariantID", 0);
                int lProp2 = oPos.oMember.get_lProp("ProductID", 0);
                if (lProp > 0)
                {
                    // Column order matters: item 0 is VariantDesc, item 1 EANNumber and item 2
                    // AddNumber, and the get_Item calls below use these indexes.
                    Recordset val = DataMethods.grsGetDBRecordset(oClientInfo, "VariantDesc,EANNumber,AddNumber", "tdProductVariants", "VariantID=" + lProp, "", "", (wfEnumDataSources)2);
                    if (!val.EOF)
                    {
                        // Description: the customer's own variant description when one exists,
                        // otherwise VariantDesc.
                        string text = DataMethods.gsGetDBValue(oClientInfo, "CustomerVariantDesc", "tdProductCustomerVariants", "ProductID=" + lProp2 + " AND VariantID=" + lProp + " AND CustomerID=" + lCustomerID, "", (wfEnumDataSources)2);
                        if (string.IsNullOrEmpty(text))
                        {
                            text = val.get_Item(0).sValue;
                        }

                        // Name is chosen in order: CustomerPurchaseNumber for this customer, then
                        // the variant AddNumber, then the description found above. Example: no
                        // customer row and an empty AddNumber make the description the name as
                        // well.
                        string text2 = DataMethods.gsGetDBValue(oClientInfo, "CustomerPurchaseNumber", "tdProductCustomerVariants", "ProductID=" + lProp2 + " AND VariantID=" + lProp + " AND CustomerID=" + lCustomerID, "", (wfEnumDataSources)2);
                        if (string.IsNullOrEmpty(text2))
                        {
                            text2 = val.get_Item(2).sValue;
                            if (string.IsNullOrEmpty(text2))
                            {
                                text2 = text;
                            }
                        }

                        // With no name at all the object stays empty, including GlobalID, even
                        // when an EAN would exist.
                        if (!string.IsNullOrEmpty(text2))
                        {
                            name = text2;
                            // The description is only kept when it adds something, so a name that
                            // came from the description fallback leaves Description null.
                            if (!string.IsNullOrEmpty(text) && text2 != text)
                            {
                                description = text;
                            }

                            // EAN source order: the EANNumber on the position variant, then the
                            // UnitEANNumber of this variant for the position's Unit, then the
                            // EANNumber of the variant itself.
                            string sProp = oPosVariants.oMember.get_sProp("EANNumber", "");
                            if (string.IsNullOrEmpty(sProp))
                            {
                                sProp = DataMethods.gsGetDBValue(oClientInfo, "UnitEANNumber", "tdProductUnitVariants", "VariantID=" + lProp + " AND Unit=" + Extensions.gs2Sql(oPos.oMember.get_sProp("Unit", "")), "", (wfEnumDataSources)2);
                            }

                            if (string.IsNullOrEmpty(sProp))
                            {
                                sProp = val.get_Item(1).sValue;
                            }

                            if (!string.IsNullOrEmpty(sProp))
                            {
                                // The key is the fixed scheme string that lGetVariantID compares
                                // against when it searches by EAN.
                                globalID = new KeyValuePair<string, string>("0160", sProp);
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Contact details loaded once from tdContacts; every field is null when the ContactID has
        /// no row.
        /// </summary>
        internal class TradeContact
        {
            public string Department;

            public string EMail;

            public string PhoneNr;

            public string FaxNr;

            public string ContactName;

            /// <summary>
            /// Fields are reset to null before the lookup so a missing contact gives a uniform
            /// all-null result.
            /// </summary>
            public TradeContact(ClientInfo oClientInfo, int lContactID)
            {
                Department = null;
                EMail = null;
                PhoneNr = null;
                FaxNr = null;
                ContactName = null;
                Recordset val = DataMethods.grsGetDBRecordset(oClientInfo, "FaxNr,EMail,PhoneNr,Department,Matchcode", "tdContacts", "ContactID=" + lContactID, "", "", (wfEnumDataSources)2);
                if (!val.EOF)
                {
                    Department = val.get_Item("Department").sValue;
                    EMail = val.get_Item("EMail").sValue;
                    PhoneNr = val.get_Item("PhoneNr").sValue;
                    FaxNr = val.get_Item("FaxNr").sValue;
                    // ContactName is filled from the Matchcode column, not from a name column.
                    ContactName = val.get_Item("Matchcode").sValue;
                }
            }
        }

        public partial class TradePartyType
        {
            /// <summary>
            /// Address fields of a trade party held as plain properties so XmlSerializer can write
            /// and read them through ToXmlString and GetTradePartyInstance.
            /// </summary>
            private string _name;

            private string _lineOne;

            private string _lineTwo;

            private string _cityName;

            private string _postcodeCode;

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    _name = value;
                }
            }

            public string LineOne
            {
                get
                {
                    return _lineOne;
                }
                set
                {
                    _lineOne = value;
                }
            }

            public string LineTwo
            {
                get
                {
                    return _lineTwo;
                }
                set
                {
                    _lineTwo = value;
                }
            }

            public string CityName
            {
                get
                {
                    return _cityName;
                }
                set
                {
                    _cityName = value;
                }
            }

            public string PostcodeCode
            {
                get
                {
                    return _postcodeCode;
                }
                set
                {
                    _postcodeCode = value;
                }
            }

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to rebuild the object in
            /// GetTradePartyInstance.
            /// </summary>
            public TradePartyType()
            {
            }
                        
            /// <summary>
            /// Serializes this object with XmlSerializer into a memory stream through a UTF-8
            /// XmlTextWriter and decodes the stream's bytes back into a string; writer.BaseStream
            /// is the same MemoryStream created above.
            /// </summary>
            public string ToXmlString()
            {
                using (var stringWriter = new MemoryStream())
                {
                    using (var writer = new XmlTextWriter(stringWriter, Encoding.UTF8))
                    {
                        // GetType() is used, so a subclass instance is serialized with its own
                        // type rather than as TradePartyType.
                        var serializer = new XmlSerializer(GetType());
                        serializer.Serialize(writer, this);
                        return Encoding.UTF8.GetString(((MemoryStream)writer.BaseStream).ToArray());
                    }
                }
            }

            /// <summary>
            /// Rebuilds a TradePartyType from a string produced by ToXmlString. A null or empty
            /// string, or any exception during deserialization, gives a new empty object instead,
            /// and the exception text is written to the client's system log.
            /// </summary>
            public static ZUGFeRDHelper.TradePartyType GetTradePartyInstance(ClientInfo oClientInfo, string sXmlString)
            {
                try
                {
                    if (!string.IsNullOrEmpty(sXmlString))
                    {
                        using (var stringReader = new MemoryStream(Encoding.UTF8.GetBytes(sXmlString)))
                        {
                            var serializer = new XmlSerializer(typeof(TradePartyType));
                            return serializer.Deserialize(stringReader) as TradePartyType;
                        }
                    }
                }
                catch (Exception exc)
                {
                    oClientInfo.LogSysEvent(exc.ToString());
                }
                // Callers get an object with all properties null here rather than null, unlike
                // PaymentConditions.GetInstance.
                return new TradePartyType();    // empty object
            }
        }

        /// <summary>
        /// Immutable description of a document attached to an order;
        /// mGetAdditionalReferencedDocuments fills Name with the stored document path and
        /// DocumentTypeDesc with a MIME type string.
        /// </summary>
        public class AdditionalReferencedDocument
        {
            public int DocumentID { get; }

            public string DocumentTypeDesc { get; }
            public string Name { get; }

            /// <summary>
            /// Parameter order is ID, name, type description, which differs from the order of the
            /// properties above.
            /// </summary>
            public AdditionalReferencedDocument(int lDocumentID, string sName, string sDocumentTypeDesc)
            {
                DocumentID = lDocumentID;
                Name = sName;
                DocumentTypeDesc = sDocumentTypeDesc;
            }
        }

        /// <summary>
        /// A date held as a coded format plus the formatted string, so it can be carried as text
        /// and turned back into a DateTime with dtGetDate.
        /// </summary>
        internal class DateTimeType
        {
            private string _format;

            private string _value;

            public string format
            {
                get
                {
                    return _format;
                }
                set
                {
                    _format = value;
                }
            }

            public string Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    _value = value;
                }
            }

            public DateTimeType()
            {
            }

            /// <summary>
            /// Formats the date with code "102", which sGetFormat maps to yyyyMMdd.
            /// </summary>
            public DateTimeType(DateTime dtValue)
                : this()
            {
                SetDate(dtValue);
            }

            /// <summary>
            /// Treats the given string as already formatted in code "102" without checking it; a
            /// wrong shape only shows up later when dtGetDate fails to parse it.
            /// </summary>
            public DateTimeType(string sValue)
            {
                _format = "102";
                _value = sValue;
            }

            /// <summary>
            /// Takes both code and text as given; no parsing or validation happens here.
            /// </summary>
            public DateTimeType(string sFormat, string sValue)
            {
                _format = sFormat;
                _value = sValue;
            }

            /// <summary>
            /// Parses Value with the pattern for the stored format code. When parsing fails,
            /// including a null Value, TryParseExact leaves result at DateTime.MinValue and that is
            /// returned, so callers cannot tell a failure from a real minimum date.
            /// </summary>
            public DateTime dtGetDate()
            {
                DateTime.TryParseExact(Value, sGetFormat(format), oCulture, DateTimeStyles.None, out var result);
                return result;
            }

            /// <summary>
            /// Maps "102" to yyyyMMdd, "610" to yyyyMM and "616" to yyyyddd; any other code,
            /// including null, gets yyyyMMdd.
            /// </summary>
            public static string sGetFormat(string sFormatCode)
            {
                string result;
                switch (sFormatCode)
                {
                    case "102":
                        result = "yyyyMMdd";
                        break;
                    case "610":
                        result = "yyyyMM";
                        break;
                    case "616":
                        result = "yyyyddd";
                        break;
                    // Only the returned pattern reflects this fallback; the caller's own code
                    // string is not changed by the assignment below.
                    default:
                        result = "yyyyMMdd";
                        sFormatCode = "102";
                        break;
                }

                return result;
            }

            public void SetDate(DateTime dtValue)
            {
                SetDate(dtValue, "102");
            }

            /// <summary>
            /// format keeps sFormatCode exactly as passed, while Value is always written with the
            /// pattern sGetFormat returns, which for an unlisted code is yyyyMMdd.
            /// </summary>
            public void SetDate(DateTime dtValue, string sFormatCode)
            {
                format = sFormatCode;
                Value = dtValue.ToString(sGetFormat(sFormatCode), oCulture);
            }
        }

        [Serializable]
        public partial class PaymentConditions
        {
            /// <summary>
            /// Serializable list wrapper for PaymentCondition items; the list is created in the
            /// constructor so an instance can be filled or serialized without a null check.
            /// </summary>
            public List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition> Conditions { get; set; }

            public PaymentConditions()
            {
                this.Conditions = new List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition>();
            }

            /// <summary>
            /// Same serialization approach as TradePartyType.ToXmlString, writing the whole
            /// Conditions list.
            /// </summary>
            public string ToXmlString()
            {
                using (var stringWriter = new MemoryStream())
                {
                    using (var writer = new XmlTextWriter(stringWriter, Encoding.UTF8))
                    {
                        var serializer = new XmlSerializer(GetType());
                        serializer.Serialize(writer, this);
                        return Encoding.UTF8.GetString(((MemoryStream)writer.BaseStream).ToArray());
                    }
                }
            }

            /// <summary>
            /// Reverse of ToXmlString; a null or empty string or a deserialization exception gives
            /// null, with the exception logged, so callers must check for null here.
            /// </summary>
            public static dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentConditions GetInstance(ClientInfo oClientInfo, string sXmlString)
            {
                try
                {
                    if (!string.IsNullOrEmpty(sXmlString))
                    {
                        using (var stringReader = new MemoryStream(Encoding.UTF8.GetBytes(sXmlString)))
                        {
                            var serializer = new XmlSerializer(typeof(PaymentConditions));
                            return serializer.Deserialize(stringReader) as PaymentConditions;
                        }
                    }
                }
                catch (Exception exc)
                {
                    oClientInfo.LogSysEvent(exc.ToString());
                }
                return null;
            }
        }

        [Serializable]
        public partial class PaymentCondition
        {
            /// <summary>
            /// Condition ID chosen by gbSetPaymentCondition: a matched tdPaymentConditions row or
            /// the caller's default.
            /// </summary>
            public int lConditionID { get; set; }
            public int lIndex { get; set; }
            public DateTime dtValutaDate { get; set; }

            public DateTime dtDueDate { get; set; }

            public DateTime dtBasisDate { get; set; }

            public string sConditionDesc { get; set; }

            public int lCashDiscountDuration { get; set; }

            public decimal cCashDiscountPercent { get; set; }

            public decimal cPaymentSum { get; set; }

            /// <summary>
            /// Descriptions to look up by short or full description before the discount terms are
            /// tried; null skips that step.
            /// </summary>
            public List<string> ConditionDesc { get; set; }

            /// <summary>
            /// Set only on a successful match: 2 when found by description, 3 when found by
            /// discount terms; left unchanged when the default is used.
            /// </summary>
            public int lAssigned { get; set; }

            public PaymentCondition()
            {
            }

            /// <summary>
            /// Same as the three-argument overload without a payment code, so several rows matching
            /// the same terms cannot be narrowed down and the default is used.
            /// </summary>
            public bool gbSetPaymentCondition(ClientInfo oClientInfo, int lDefaultCondition)
            {
                return gbSetPaymentCondition(oClientInfo, lDefaultCondition, null);
            }

            /// <summary>
            /// Resolves lConditionID in three stages: by description, by cash discount terms, then
            /// the default. Returns true only when a real row was found in the first two stages,
            /// false when lDefaultCondition was assigned.
            /// </summary>
            public bool gbSetPaymentCondition(ClientInfo oClientInfo, int lDefaultCondition, string sPaymentCode)
            {
                bool flag = false;
                lConditionID = 0;
                // Each description is tried against ConditionShortDesc first and then
                // ConditionDesc; the loop stops with the first description that yields a nonzero
                // ID.
                if (ConditionDesc != null)
                {
                    foreach (string item in ConditionDesc)
                    {
                        if (lConditionID != 0)
                        {
                            break;
                        }

                        lConditionID = DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdPaymentConditions", "ConditionShortDesc=" + item.gs2Sql(10), 0, (wfEnumDataSources)2);
                        if (lConditionID == 0)
                            lConditionID = DataMethods.glGetDBValue(oClientInfo, "ConditionID", "tdPaymentConditions", "ConditionDesc=" + item.gs2Sql(100), 0, (wfEnumDataSources)2);
                    }
                }

                // Reached with lConditionID still 0 only when no description matched or none was
                // given.
                if (lConditionID == 0)
                {
                    // A zero duration means there are no terms to search by, so the default
                    // condition is used straight away.
                    if (lCashDiscountDuration != 0)
                    {
                        var stringBuilder = new StringBuilder();
                        // Zero percent means a plain payment term: the duration must equal
                        // PaymentTarget and both discount slots must be empty. Example: duration
                        // 30 builds "PaymentTarget=30 AND CashDiscountPercent1=0 AND
                        // CashDiscountDuration1=0 AND CashDiscountPercent2=0 AND
                        // CashDiscountDuration2=0".
                        if (cCashDiscountPercent == decimal.Zero)
                        {
                            stringBuilder.Append("PaymentTarget=" + lCashDiscountDuration);
                            stringBuilder.Append(" AND CashDiscountPercent1=0");
                            stringBuilder.Append(" AND CashDiscountDuration1=0");
                            stringBuilder.Append(" AND CashDiscountPercent2=0");
                            stringBuilder.Append(" AND CashDiscountDuration2=0");
                        }
                        else
                        {
                            // With a percent the discount may sit in slot 1 or slot 2 with the
                            // other slot empty and PaymentTarget 0. Example: 2 percent for 10 days
                            // matches rows with CashDiscountPercent1=2 and
                            // CashDiscountDuration1=10, or the same values in slot 2.
                            stringBuilder.Append("PaymentTarget=0");
                            stringBuilder.Append(" AND ");
                            // Invariant culture keeps a dot as the decimal separator in the SQL
                            // text, so 2.5 percent is written as 2.5 rather than 2,5.
                            stringBuilder.Append("((CashDiscountPercent1=" + cCashDiscountPercent.ToString(CultureInfo.InvariantCulture));
                            stringBuilder.Append(" AND CashDiscountDuration1=" + lCashDiscountDuration);
                            stringBuilder.Append(" AND CashDiscountPercent2=0");
                            stringBuilder.Append(" AND CashDiscountDuration2=0");
                            stringBuilder.Append(") OR (");
                            stringBuilder.Append("CashDiscountPercent1=0");
                            stringBuilder.Append(" AND CashDiscountDuration1=0");
                            stringBuilder.Append(" AND CashDiscountPercent2=" + cCashDiscountPercent.ToString(CultureInfo.InvariantCulture));
                            stringBuilder.Append(" AND CashDiscountDuration2=" + lCashDiscountDuration);
                            stringBuilder.Append("))");
                        }

                        // Item 0 is ConditionID and item 1 CollectionType; both indexes are used
                        // below.
                        FastRecordset val = DataMethods.gfrsGetFastRecordset(oClientInfo, "ConditionID,CollectionType", "tdPaymentConditions", stringBuilder.ToString(), "", "", (wfEnumDataSources)2);
                        if (!val.EOF)
                        {
                            // A single matching row is taken directly. With several rows a payment
                            // code is needed to choose; without one no row is taken and the
                            // default applies.
                            if (val.RecordCount == 1)
                                lConditionID = val[0].lValue;
                            else if (!string.IsNullOrEmpty(sPaymentCode))
                            {
                                string text = null;
                                // Codes "31" and "42" share one collection type text, "49" and
                                // "48" each have their own; any other code leaves text null so no
                                // row is chosen.
                                switch (sPaymentCode)
                                {
                                    case "31":
                                    case "42":
                                        text = "Rechnung";
                                        break;
                                    case "49":
                                        text = "Einzug";
                                        break;
                                    case "48":
                                        text = "KKarte";
                                        break;
                                }

                                if (!string.IsNullOrEmpty(text))
                                {
                                    // Takes the first row whose CollectionType equals the mapped
                                    // text, compared with the current culture and ignoring case;
                                    // no match leaves lConditionID at 0.
                                    while (!val.EOF)
                                    {
                                        if (string.Equals(text, val[1].sValue, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            lConditionID = val[0].lValue;
                                            break;
                                        }

                                        val.MoveNext();
                                    }
                                }
                            }
                        }

                        // Still 0 means neither single nor code-based selection worked, so the
                        // default is assigned and the method returns false.
                        if (lConditionID == 0)
                            lConditionID = lDefaultCondition;
                        else
                        {
                            flag = true;
                            lAssigned = 3;
                        }
                    }
                    else
                        lConditionID = lDefaultCondition;
                }
                else
                {
                    flag = true;
                    lAssigned = 2;
                }

                return flag;
            }
        }

        /// <summary>
        /// Holds one referenced-document type code and exposes it both as the enum value and as its
        /// name text.
        /// </summary>
        internal class ReferenceTypeCode
        {
            private ZUGFeRDEnums.wfReferencedDocumentTypeCode mCode;

            public ZUGFeRDEnums.wfReferencedDocumentTypeCode wfCode
            {
                get
                {
                    return mCode;
                }
            }

            /// <summary>
            /// Unknown gives an empty string; every other value gives the enum member name, for
            /// example AAB.
            /// </summary>
            public string sCode
            {
                get
                {
                    if (mCode == ZUGFeRDEnums.wfReferencedDocumentTypeCode.Unknown)
                    {
                        return string.Empty;
                    }

                    return mCode.ToString();
                }
            }

            public ReferenceTypeCode()
            {
            }

            public ReferenceTypeCode(string sCodeValue)
            {
                // On an unparsable string TryParse sets mCode to the enum's default value.
                Enum.TryParse(sCodeValue, out mCode);
            }

            /// <summary>
            /// Only sales orders are mapped; for purchase and any other order type the constructor
            /// returns early and mCode keeps the enum's default value.
            /// </summary>
            public ReferenceTypeCode(int lOrderType, ZUGFeRDEnums.wfOrderType wfOrderType)
            {
                switch (wfOrderType)
                {
                    case ZUGFeRDEnums.wfOrderType.Purchase:
                        return;
                    case ZUGFeRDEnums.wfOrderType.Sales:
                        break;
                    default:
                        return;
                }

                // Maps the numeric sales order types 1 to 25 to a code; many of them share AAB and
                // several share AAJ. Any type outside 1 to 25 leaves mCode at the default value.
                switch (lOrderType)
                {
                    case 1:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 2:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAA;
                        break;
                    case 3:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAJ;
                        break;
                    case 4:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAG;
                        break;
                    case 5:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 6:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 7:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 8:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAJ;
                        break;
                    case 9:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.CD;
                        break;
                    case 10:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 11:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 12:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 13:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AWR;
                        break;
                    case 14:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.BO;
                        break;
                    case 15:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.VN;
                        break;
                    case 16:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAJ;
                        break;
                    case 17:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 18:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAJ;
                        break;
                    case 19:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 20:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 21:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 22:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 23:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 24:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                    case 25:
                        mCode = ZUGFeRDEnums.wfReferencedDocumentTypeCode.AAB;
                        break;
                }
            }
        }

        /// <summary>
        /// Simple pair of cash discount days and percent with settable properties.
        /// </summary>
        internal class Condition
        {
            public int lCashDiscountDuration { get; set; }

            public decimal cCashDiscountPercent { get; set; }

            public Condition()
            {
            }

            public Condition(int lCashDiscountDuration, decimal cCashDiscountPercent)
            {
                this.lCashDiscountDuration = lCashDiscountDuration;
                this.cCashDiscountPercent = cCashDiscountPercent;
            }
        }

        /// <summary>
        /// Converts between internal unit names and package codes of wfQuantity in both directions;
        /// the two directions are not exact inverses.
        /// </summary>
        internal class Quantity
        {
            /// <summary>
            /// An unparsable string makes TryParse return the enum's default value, which msGetUnit
            /// then maps like any other value.
            /// </summary>
            private static ZUGFeRDEnums.wfQuantity mGetQuantityFromString(string sQuantity)
            {
                Enum.TryParse(sQuantity, out ZUGFeRDEnums.wfQuantity result);
                return result;
            }

            /// <summary>
            /// Unit name to package code, matched case-sensitively. Several names share a code, so
            /// "PAK" and "Kart" both give CT and "Bl" and "Tüte" both give BG; any unlisted name
            /// gives NE.
            /// </summary>
            internal static string sGetPackageCode(string sUnitName)
            {
                switch (sUnitName)
                {
                    case "PAK":
                        return ZUGFeRDEnums.wfQuantity.CT.ToString();
                    case "Pal":
                        return ZUGFeRDEnums.wfQuantity.PX.ToString();
                    case "Set":
                        return ZUGFeRDEnums.wfQuantity.BX.ToString();
                    case "Kart":
                        return ZUGFeRDEnums.wfQuantity.CT.ToString();
                    case "t":
                        return ZUGFeRDEnums.wfQuantity.BA.ToString();
                    case "Fl":
                        return ZUGFeRDEnums.wfQuantity.BO.ToString();
                    case "Bl":
                        return ZUGFeRDEnums.wfQuantity.BG.ToString();
                    case "Stk":
                        return ZUGFeRDEnums.wfQuantity.NE.ToString();
                    case "Rolle":
                        return ZUGFeRDEnums.wfQuantity.RO.ToString();
                    case "Dose":
                        return ZUGFeRDEnums.wfQuantity.CX.ToString();
                    case "Tüte":
                        return ZUGFeRDEnums.wfQuantity.BG.ToString();
                    case "Ki":
                        return ZUGFeRDEnums.wfQuantity.CS.ToString();
                    default:
                        return ZUGFeRDEnums.wfQuantity.NE.ToString();
                }
            }

            /// <summary>
            /// Package code back to a unit name; it picks one name per code, so "PAK" becomes CT
            /// and comes back as "Kart", "Set" becomes BX and comes back as "PAK", and "Tüte" comes
            /// back as "Bl". Unlisted codes give "Stk".
            /// </summary>
            private static string msGetUnit(ZUGFeRDEnums.wfQuantity wfPackageQuantity)
            {
                switch (wfPackageQuantity)
                {
                    case ZUGFeRDEnums.wfQuantity.NE:
                        return "Stk";
                    case ZUGFeRDEnums.wfQuantity.PX:
                        return "Pal";
                    case ZUGFeRDEnums.wfQuantity.BX:
                        return "PAK";
                    case ZUGFeRDEnums.wfQuantity.CT:
                        return "Kart";
                    case ZUGFeRDEnums.wfQuantity.BA:
                        return "t";
                    case ZUGFeRDEnums.wfQuantity.BO:
                        return "Fl";
                    case ZUGFeRDEnums.wfQuantity.RO:
                        return "Rolle";
                    case ZUGFeRDEnums.wfQuantity.CX:
                        return "Dose";
                    case ZUGFeRDEnums.wfQuantity.BG:
                        return "Bl";
                    case ZUGFeRDEnums.wfQuantity.CS:
                        return "Ki";
                    default:
                        return "Stk";
                }
            }

            /// <summary>
            /// Parses the code text and maps it to a unit name; unknown text ends in the enum
            /// default and then in msGetUnit's mapping for it.
            /// </summary>
            internal static string sGetUnit(string sPackageQuantity)
            {
                ZUGFeRDEnums.wfQuantity wfPackageQuantity = mGetQuantityFromString(sPackageQuantity);
                return msGetUnit(wfPackageQuantity);
            }
        }

        /// <summary>
        /// Converts between internal unit names and wfQuantityUnitCodes values in both directions;
        /// many names collapse onto C62, so the round trip is lossy.
        /// </summary>
        internal class QuantityCodes
        {
            public QuantityCodes()
            {
            }

            private static ZUGFeRDEnums.wfQuantityUnitCodes mGetQuantityUnitCodesFromString(string sQuantityUnitCodes)
            {
                Enum.TryParse(sQuantityUnitCodes, out ZUGFeRDEnums.wfQuantityUnitCodes result);
                return result;
            }

            /// <summary>
            /// Case-sensitive match on the unit name. Only m, km, t, h, qm, l, pauschal, kg and Tag
            /// get their own code; all other listed names and any unlisted name give C62. Example:
            /// "ml" gives C62 and converting C62 back gives "Stk".
            /// </summary>
            internal static string sGetQuantityUnitCodeFromUnit(string sUnitName)
            {
                switch (sUnitName)
                {
                    case "Bl":
                    case "Ki":
                    case "Stk":
                    case "PAK":
                    case "Kart":
                    case "Dose":
                    case "Tüte":
                    case "Set":
                    case "Fl":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.C62.ToString();
                    case "Tag":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.DAY.ToString();
                    case "100 ml":
                    case "ml":
                    case "Pal":
                    case "Rolle":
                    case "100 g":
                    case "Monat":
                    case "Nacht":
                    case "g":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.C62.ToString();
                    case "m":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.MTR.ToString();
                    case "km":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.KMT.ToString();
                    case "t":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.TNE.ToString();
                    case "h":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.HUR.ToString();
                    case "qm":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.MTK.ToString();
                    case "l":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.LTR.ToString();
                    case "pauschal":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.LS.ToString();
                    case "kg":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.KGM.ToString();
                    case "telefon":
                        return ZUGFeRDEnums.wfQuantityUnitCodes.C62.ToString();
                    default:
                        return ZUGFeRDEnums.wfQuantityUnitCodes.C62.ToString();
                }
            }

            /// <summary>
            /// Parses the code text, where an unparsable value becomes the enum default, then maps
            /// the enum to a unit name.
            /// </summary>
            internal static string sGetUnitFromQuantityUnitCode(string sQuantityUnitCode)
            {
                ZUGFeRDEnums.wfQuantityUnitCodes quantityUnitCode = mGetQuantityUnitCodesFromString(sQuantityUnitCode);
                return msGetUnitFromQuantityUnitCode(quantityUnitCode);
            }

            /// <summary>
            /// Reverse of sGetQuantityUnitCodeFromUnit for the ten specific codes; C62, every
            /// unlisted code and the listed codes HAR, KWH, MIN, MMK, MMT and MTQ all give "Stk".
            /// </summary>
            private static string msGetUnitFromQuantityUnitCode(ZUGFeRDEnums.wfQuantityUnitCodes quantityUnitCode)
            {
                switch (quantityUnitCode)
                {
                    case ZUGFeRDEnums.wfQuantityUnitCodes.KGM:
                        return "kg";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.C62:
                        return "Stk";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.MTR:
                        return "m";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.KMT:
                        return "km";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.TNE:
                        return "t";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.HUR:
                        return "h";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.MTK:
                        return "qm";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.LTR:
                        return "l";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.LS:
                        return "pauschal";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.DAY:
                        return "Tag";
                    default:
                        return "Stk";
                    case ZUGFeRDEnums.wfQuantityUnitCodes.HAR:
                    case ZUGFeRDEnums.wfQuantityUnitCodes.KWH:
                    case ZUGFeRDEnums.wfQuantityUnitCodes.MIN:
                    case ZUGFeRDEnums.wfQuantityUnitCodes.MMK:
                    case ZUGFeRDEnums.wfQuantityUnitCodes.MMT:
                    case ZUGFeRDEnums.wfQuantityUnitCodes.MTQ:
                        break;
                }

                return "Stk";
            }
        }

        /// <summary>
        /// Collects the documents linked to the sales order lOrderID whose file type can be sent as
        /// an attachment, returning an empty array when none qualify.
        /// </summary>
        internal static AdditionalReferencedDocument[] mGetAdditionalReferencedDocuments(ClientInfo oClientInfo, int lOrderID)
        {
            List<AdditionalReferencedDocument> list = new List<AdditionalReferencedDocument>();
            // Only references of entity SalesOrders are read, and documents in a group flagged
            // ExcludeFromOrderEMail with -1 are left out; documents with no group count as 0
            // through ISNULL and are kept.
            Recordset val = DataMethods.grsGetDBRecordsetDirect(oClientInfo, "SELECT d.DocumentID,d.PrivateDocID,d.DocumentType,d.DocumentTypeDesc,d.DocumentPath FROM tdDocuments d LEFT JOIN tdDocumentGroups g ON d.DocumentGroup = g.DocumentGroupName INNER JOIN tdDocumentReferences r ON d.DocumentID =r.DocumentID INNER JOIN tsDocumentReferenceTypes t ON  r.TypeID=t.TypeID AND t.EntityName='SalesOrders' AND ISNULL(g.ExcludeFromOrderEMail,0) <> -1 AND ReferenceID=" + lOrderID.ToString());
            while (!val.EOF)
            {
                string text = null;
                int lValue = val.get_Item("DocumentType").lValue;
                // Five DocumentType numbers map to a MIME type; rows of any other type get no text
                // and are skipped.
                switch (lValue)
                {
                    case 4:
                        text = "application/pdf";
                        break;
                    case 26:
                        text = "image/png";
                        break;
                    case 28:
                        text = "image/jpeg";
                        break;
                    case 34:
                        text = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case 47:
                        text = "text/csv";
                        break;
                }

                if (!string.IsNullOrEmpty(text))
                {
                    int lValue2 = val.get_Item("DocumentID").lValue;
                    int lValue3 = val.get_Item("PrivateDocID").lValue;
                    // A document with a PrivateDocID above 0 is only included when the current
                    // user holds the Replace right on it; others are included without a permission
                    // check.
                    if (lValue3 <= 0 || DocPermissions.gbCheckDocPermission(oClientInfo, lValue2, DocPermissions.AccessRightsEnum.Replace))
                    {
                        // The stored DocumentPath becomes the Name, and the MIME type becomes
                        // DocumentTypeDesc.
                        list.Add(new AdditionalReferencedDocument(lValue2, val.get_Item("DocumentPath").sValue, text));
                    }
                }

                val.MoveNext();
            }

            return list.ToArray();
        }
        /// <summary>
        /// Returns the first name of the form "sFilename (n)" starting at lCount that is not yet in
        /// oFilenames, and adds it to the set. Example: the set holds "a (1)", a call with "a" and
        /// 1 fails to add "a (1)", recurses with 2 and returns "a (2)", which is now in the set.
        /// </summary>
        internal static string msGetFileName(HashSet<string> oFilenames, string sFilename, int lCount)
        {
            string text = string.Format(sFilename + " ({0})", lCount);
            if (!oFilenames.Add(text))
            {
                return msGetFileName(oFilenames, sFilename, ++lCount);
            }

            return text;
        }

        /// <summary>
        /// Recalculates every non-deleted position in order: items get tax removed, are rounded and
        /// get a discount amount, and discount positions take their base from running totals or
        /// nesting-level subtotals. Results are written back through set_Prop, so later positions,
        /// including the previous-position case, see the updated values.
        /// </summary>
        internal static void mRecalcOrder(ClientInfo oClientInfo, SalesOrder oOrder)
        {
            // Current nesting level; PosType 7 raises it and a DiscountType 0 discount position
            // lowers it again, never below 0.
            int num = 0;
            // Per-level subtotal of items flagged GetsDiscount plus discounts; 21 slots cover
            // levels 0 to 20.
            decimal[] array = new decimal[21];
            // Per-level subtotal of all items plus discounts, on the same levels as the array
            // above.
            decimal[] array2 = new decimal[21];
            SalesOrderPos salesOrderPos = null;
            decimal num6;
            decimal num5;
            decimal num4;
            decimal num3;
            // num3 and num4 total all items and discounts so far and are never reset; num6 and
            // num5 total only GetsDiscount items plus discounts and are reset at flagged
            // positions.
            num3 = (num4 = (num5 = (num6 = default(decimal))));
            // Currency of the order, used for currency rounding of prices and discount amounts.
            string sProp = oOrder.oMember.get_sProp("CurrUnit", "");
            foreach (SalesOrderPos position in oOrder.Positions)
            {
                if (position.oMember.get_lProp("PosDeleted", 0) != 0)
                {
                    continue;
                }

                // Any nonzero PositionFlags clears the discountable running totals before this
                // position adds to them, so discounts computed with DiscountCalcType 1 or 3 start
                // counting again from here.
                bool num7 = position.oMember.get_lProp("PositionFlags", 0) != 0;
                if (num7)
                {
                    num5 = (num6 = default(decimal));
                }

                // Types 1 to 3 are priced items, type 5 is a discount computed from earlier
                // positions and type 7 opens a nesting level; other types change nothing but still
                // become the previous position.
                switch (position.oMember.get_lProp("PosType", 0))
                {
                    case 1:
                    case 2:
                    case 3:
                        {
                            int lProp = position.oMember.get_lProp("TaxKey", 0);
                            int lProp2 = position.oMember.get_lProp("PriceDecimals", 0);
                            decimal cProp = position.oMember.get_cProp("Price", decimal.Zero);
                            decimal cProp2 = position.oMember.get_cProp("PriceS", decimal.Zero);
                            decimal cProp3 = position.oMember.get_cProp("Discount", decimal.Zero);
                            decimal cProp4 = position.oMember.get_cProp("Quantity", decimal.Zero);
                            // The tax amount computed for this position's tax key is subtracted
                            // from both Price and PriceS before rounding.
                            cProp -= Tax.gcGetTaxValue2(oClientInfo, lProp, cProp, false);
                            cProp2 -= Tax.gcGetTaxValue2(oClientInfo, lProp, cProp2, false);
                            // Discount amount is negative for a positive percent. Example: PriceS
                            // 200 and Discount 10 give -20.
                            decimal num8 = (0m - cProp2) * cProp3 / 100m;
                            // A negative PriceDecimals selects rounding by the order currency;
                            // otherwise Price, PriceS and discount are rounded commercially to
                            // that many decimals.
                            if (lProp2 < 0)
                            {
                                cProp = Currencies.gcCurrRound(oClientInfo, cProp, sProp);
                                cProp2 = Currencies.gcCurrRound(oClientInfo, cProp2, sProp);
                                num8 = Currencies.gcCurrRound(oClientInfo, num8, sProp);
                            }
                            else
                            {
                                cProp = DataTypeFunctions.gcRound(cProp, lProp2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                                cProp2 = DataTypeFunctions.gcRound(cProp2, lProp2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                                num8 = DataTypeFunctions.gcRound(num8, lProp2, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
                            }

                            // The rounded values replace the stored ones, so the recalculation is
                            // not idempotent: running it twice removes tax twice.
                            position.oMember.set_Prop("Price", cProp);
                            position.oMember.set_Prop("PriceS", cProp2);
                            position.oMember.set_Prop("DiscountS", num8);
                            // The item's discounted value goes into every open level from 0 up to
                            // the current one, so outer subtotals always include inner ones.
                            for (int i = 0; i <= num; i++)
                            {
                                array2[i] += cProp2 + num8;
                                if (position.oMember.get_bProp("GetsDiscount", false))
                                {
                                    array[i] += cProp2 + num8;
                                }
                            }

                            // Whole-order totals; both get the same amount, and num3 and num4 are
                            // read by different DiscountCalcType branches.
                            num3 += cProp2 + num8;
                            num4 += cProp2 + num8;
                            if (position.oMember.get_bProp("GetsDiscount", false))
                            {
                                num6 += cProp2 + num8;
                                num5 += cProp2 + num8;
                            }

                            break;
                        }
                    case 5:
                        {
                            // DiscountType 2 takes all items as the base; any other type takes
                            // only the discountable totals for Price, while PriceS always takes
                            // the all-items total.
                            bool flag = position.oMember.get_lProp("DiscountType", 0) == 2;
                            // DiscountCalcType 1 bases the discount on the running order totals so
                            // far.
                            if (position.oMember.get_lProp("DiscountCalcType", 0) == 1)
                            {
                                position.oMember.set_Prop("PriceS", num3);
                                if (flag)
                                {
                                    position.oMember.set_Prop("Price", num3);
                                }
                                else
                                {
                                    position.oMember.set_Prop("Price", num6);
                                }
                            }
                            else if (position.oMember.get_lProp("DiscountCalcType", 0) == 2)
                            {
                                // salesOrderPos is the last non-deleted position before this one,
                                // of any type; with no previous position both prices become 0.
                                if (salesOrderPos != null)
                                {
                                    decimal value = default(decimal);
                                    if (flag)
                                    {
                                        // For DiscountType 2 the base is the previous position's
                                        // PriceS plus its DiscountS; otherwise a previous discount
                                        // position supplies Price plus DiscountS, a GetsDiscount
                                        // item supplies PriceS plus DiscountS, and any other
                                        // position leaves the base at 0.
                                        value = salesOrderPos.oMember.get_cProp("PriceS", decimal.Zero) + salesOrderPos.oMember.get_cProp("DiscountS", decimal.Zero);
                                    }
                                    else if (salesOrderPos.oMember.get_lProp("PosType", 0) == 5)
                                    {
                                        value = salesOrderPos.oMember.get_cProp("Price", decimal.Zero) + salesOrderPos.oMember.get_cProp("DiscountS", decimal.Zero);
                                    }
                                    else if (salesOrderPos.oMember.get_bProp("GetsDiscount", false))
                                    {
                                        value = salesOrderPos.oMember.get_cProp("PriceS", decimal.Zero) + salesOrderPos.oMember.get_cProp("DiscountS", decimal.Zero);
                                    }

                                    position.oMember.set_Prop("Price", value);
                                    position.oMember.set_Prop("PriceS", salesOrderPos.oMember.get_cProp("PriceS", decimal.Zero) + salesOrderPos.oMember.get_cProp("DiscountS", decimal.Zero));
                                }
                                else
                                {
                                    position.oMember.set_Prop("Price", 0);
                                    position.oMember.set_Prop("PriceS", 0);
                                }
                            }
                            else if (position.oMember.get_lProp("DiscountCalcType", 0) == 3)
                            {
                                // DiscountCalcType 3 uses the second pair of running totals, which
                                // hold the same sums as the pair used for type 1.
                                position.oMember.set_Prop("PriceS", num4);
                                if (flag)
                                {
                                    position.oMember.set_Prop("Price", num4);
                                }
                                else
                                {
                                    position.oMember.set_Prop("Price", num5);
                                }
                            }
                            else
                            {
                                // Any other DiscountCalcType uses the subtotals of the current
                                // nesting level only.
                                position.oMember.set_Prop("PriceS", array2[num]);
                                if (flag)
                                {
                                    position.oMember.set_Prop("Price", array2[num]);
                                }
                                else
                                {
                                    position.oMember.set_Prop("Price", array[num]);
                                }
                            }

                            // Discount amount from the base just stored in Price, rounded with
                            // cash rounding for the order currency. Example: Price 500 and
                            // Discount 5 give -25.
                            decimal num8 = (0m - position.oMember.get_cProp("Price", decimal.Zero)) * position.oMember.get_cProp("Discount", decimal.Zero) / 100m;
                            num8 = Currencies.gcCurrRoundCash(oClientInfo, num8, sProp);
                            // DiscountType 2 flips the sign, so such a position adds its amount
                            // instead of subtracting it; 5 percent of 500 then gives +25.
                            if (position.oMember.get_lProp("DiscountType", 0) == 2)
                            {
                                num8 = 0m - num8;
                            }

                            position.oMember.set_Prop("DiscountS", num8);
                            // The discount amount flows into every open level and every running
                            // total, so a later discount computed on the same totals includes it.
                            for (int j = 0; j <= num; j++)
                            {
                                array[j] += num8;
                                array2[j] += num8;
                            }

                            num3 += num8;
                            num4 += num8;
                            num6 += num8;
                            num5 += num8;
                            // DiscountType 0 closes the current level after applying: its two
                            // subtotals are cleared and the level steps back by one unless it is
                            // already 0.
                            if (position.oMember.get_lProp("DiscountType", 0) == 0)
                            {
                                array[num] = default(decimal);
                                array2[num] = default(decimal);
                                if (num > 0)
                                {
                                    num--;
                                }
                            }

                            break;
                        }
                    // Opens a nested level with empty subtotals; the arrays allow levels up to 20.
                    case 7:
                        num++;
                        array[num] = default(decimal);
                        array2[num] = default(decimal);
                        break;
                }

                // Set after each non-deleted position is processed, so the next position's
                // previous-position lookup sees this one with its updated prices.
                salesOrderPos = position;
            }
        }

        /// <summary>
        /// Uses the TaxCategoryCode stored on the tax group of lTaxKey when there is one; otherwise
        /// derives a code from the rate alone.
        /// </summary>
        internal static string sGetTradeTaxCategoryCode(ClientInfo oClientInfo, int lTaxKey, decimal cTaxRate)
        {
            string text = DataMethods.gsGetDBValue(oClientInfo, "TaxCategoryCode", "tdTaxKeys k INNER JOIN tdTaxGroups g ON g.TaxGroup=k.TaxGroup", "k.TaxKey=" + lTaxKey, "", (wfEnumDataSources)2);
            if (string.IsNullOrEmpty(text))
            {
                // Fallback by rate: a negative rate gives "AE", exactly zero gives "Z", any
                // positive rate gives "S". Example: 19 gives "S".
                if (cTaxRate < decimal.Zero)
                {
                    return "AE";
                }
                if (cTaxRate == decimal.Zero)
                {
                    return "Z";
                }

                return "S";
            }

            return text;
        }

        /// <summary>
        /// Finds a tax key with the given rate that is either general or tied to sEUCountry, taking
        /// the first row in the ORDER BY order; -1 is returned when none matches.
        /// </summary>
        internal static int lGetTaxKey(ClientInfo oClientInfo, string sEUCountry, decimal cTaxRate)
        {
            // The ORDER BY is appended to the where clause text, so the lookup relies on
            // DataMethods placing the clause at the end of its query.
            string whereClause = "(TaxEUCountry IS NULL OR TaxEUCountry=" + sEUCountry.gs2Sql() + ") AND TaxRate=" + cTaxRate.gs2Sql() + " ORDER BY TaxEUCountry, TaxKey, StartDate DESC";
            return DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdTaxKeys", whereClause, -1, (wfEnumDataSources)2);
        }

        /// <summary>
        /// Single-letter language IDs to two-letter codes; only D, E and F are mapped and anything
        /// else gives an empty string.
        /// </summary>
        internal static string sGetZUGFeRDLanguage(string sLanguageID)
        {
            switch (sLanguageID)
            {
                case "D":
                    return "de";
                case "E":
                    return "en";
                case "F":
                    return "fr";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Reverse of sGetZUGFeRDLanguage for de, en and fr; any other value, including upper case,
        /// gives an empty string.
        /// </summary>
        internal static string sConvertZUGFeRDLanguage(string sLanguageID)
        {
            switch (sLanguageID)
            {
                case "de":
                    return "D";
                case "en":
                    return "E";
                case "fr":
                    return "F";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Full path of a stored document under the client document folder, with forward slashes
        /// turned into backslashes first.
        /// </summary>
        internal static string sGetFileFullName(ClientInfo oClientInfo, int lDocumentID)
        {
            string path = DocDocumentsT.gsGetDocumentPath(oClientInfo, lDocumentID).Replace("/", "\\");
            // If the stored path is itself rooted, Path.Combine returns it without the document
            // folder in front.
            return System.IO.Path.Combine(oClientInfo.sDocPath, path);
        }

        /// <summary>
        /// Path of an import file inside the client document folder, below a folder named from the
        /// current database name and an Import subfolder.
        /// </summary>
        internal static string sGetFileFullName(ClientInfo oClientInfo, string sFile)
        {
            string clientdb = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            // The folder name is the value StringFunctions.gsEncryptString returns for the current
            // database name.
            string path2 = StringFunctions.gsEncryptString(clientdb);
            return System.IO.Path.Combine(oClientInfo.sDocPath, path2, "Import", sFile);
        }

        /// <summary>
        /// Returns the supplier row as a DynamicObject; an ID of 0 or less, or a missing supplier,
        /// gives an empty object rather than null.
        /// </summary>
        internal static DynamicObject getSupplierData(ClientInfo oClientInfo, int lSupplierId)
        {
            DynamicObject val = new DynamicObject();
            if (lSupplierId > 0)
            {
                Recordset val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSuppliers", "SupplierID=" + lSupplierId, "", "", (wfEnumDataSources)2);
                if (!val2.EOF) DynamicObjectTools.gbInit(val, val2);
            }
            return val;
        }

        /// <summary>
        /// Same pattern as getSupplierData for tdPaymentConditions: empty object for IDs of 0 or
        /// less or a missing row.
        /// </summary>
        internal static DynamicObject getPaymentConditions(ClientInfo oClientInfo, int lConditionID)
        {
            DynamicObject val = new DynamicObject();
            if (lConditionID > 0)
            {
                Recordset val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPaymentConditions", "ConditionID=" + lConditionID, "", "", (wfEnumDataSources)2);
                if (!val2.EOF) DynamicObjectTools.gbInit(val, val2);
            }
            return val;
        }

        /// <summary>
        /// Picks one active bank account for invoicing, adds normalized copies of its fields under
        /// invoice names and lets an event handler adjust the result before it is returned.
        /// </summary>
        internal static DynamicObject getBankAccount(ClientInfo oClientInfo, string sCurrUnit, int lDivisionNr)
        {
            DynamicObject val = new DynamicObject();
            // From here on sCurrUnit holds the SQL literal produced by gs2Sql, and that form is
            // also what the event receives as CurrUnit.
            sCurrUnit = sCurrUnit.gs2Sql();
            // Division 0 means the client's own division.
            if (lDivisionNr == 0) lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
            // Search order, stopping at the first hit: flagged ZUGFeRDPrio=-1 in currency and
            // division, any in currency and division, flagged in currency, any in currency, then
            // any active account.
            Recordset val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankAccounts", "Inactive=0 AND ZUGFeRDPrio=-1 AND CurrUnit=" + sCurrUnit + " AND DivisionNr=" + lDivisionNr, "", "", (wfEnumDataSources)2);
            if (val2.EOF) val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankAccounts", "Inactive=0 AND CurrUnit=" + sCurrUnit + " AND DivisionNr=" + lDivisionNr, "", "", (wfEnumDataSources)2);
            if (val2.EOF) val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankAccounts", "Inactive=0 AND ZUGFeRDPrio=-1 AND CurrUnit=" + sCurrUnit, "", "", (wfEnumDataSources)2);
            if (val2.EOF) val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankAccounts", "Inactive=0 AND CurrUnit=" + sCurrUnit, "", "", (wfEnumDataSources)2);
            if (val2.EOF) val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankAccounts", "Inactive=0", "", "", (wfEnumDataSources)2);
            if (!val2.EOF)
            {
                // Spaces are removed from IBAN, account number and BIC, and AccountHolder and
                // BankDesc are copied, so callers read BankAccountOwner, BankIBAN,
                // BankAccountNumber, Bank and BankBIC regardless of the table's column names.
                if (DynamicObjectTools.gbInit(val, val2))
                {
                    val.set_Prop("BankAccountOwner", val.get_sProp("AccountHolder", ""));
                    val.set_Prop("BankIBAN", val.get_sProp("IBAN", "").Replace(" ", string.Empty));
                    val.set_Prop("BankAccountNumber", val.get_sProp("AccountNumber", "").Replace(" ", string.Empty));
                    val.set_Prop("Bank", val.get_sProp("BankDesc", ""));
                    val.set_Prop("BankBIC", val.get_sProp("BIC", "").Replace(" ", string.Empty));
                }
            }
            // The handler receives the same DynamicObject instance that is returned, so properties
            // it sets on BankAccount show up in the result; with no account found it gets an empty
            // object.
            DynamicObject val3 = new DynamicObject();
            val3.set_Prop("CurrUnit", sCurrUnit);
            val3.set_Prop("BankAccount", val);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "Zugferd", "BankAccount", "", val3);
            return val;
        }

        /// <summary>
        /// Referenced data for order type 3; see getReferencedDocumentData.
        /// </summary>
        internal static DynamicObject getDeliveryNoteReferencedDocumentData(ClientInfo oClientInfo, int lOrderID)
        {
            return getReferencedDocumentData(oClientInfo, lOrderID, 3);
        }

        internal static DynamicObject getBuyerOrderReferencedDocumentData(ClientInfo oClientInfo, int lOrderID)
        {
            return getReferencedDocumentData(oClientInfo, lOrderID, 2);
        }

        internal static DynamicObject getContractReferencedDocumentData(ClientInfo oClientInfo, int lOrderID)
        {
            return getReferencedDocumentData(oClientInfo, lOrderID, 1);
        }

        /// <summary>
        /// Looks in tdPurchaseOrders for an order of type lOrderType that the order lOrderID points
        /// to through its ReferenceOrderID, returning its ID, number, booking date and order date
        /// or an empty object.
        /// </summary>
        private static DynamicObject getReferencedDocumentData(ClientInfo oClientInfo, int lOrderID, int lOrderType)
        {
            DynamicObject val = new DynamicObject();
            if (lOrderID > 0)
            {
                string text = "o1.OrderID,o1.OrderNumber,o1.BookingDate,o1.OrderDate";
                // o1 is the referenced order filtered by type and o2 is the given order; both
                // sides of the join are tdPurchaseOrders, whichever wrapper is called.
                string whereClause = "o1.OrderType=" + lOrderType + " and o2.OrderID=" + lOrderID;
                string tableName = "tdPurchaseOrders o1 inner join tdPurchaseOrders o2 on o1.OrderID=o2.ReferenceOrderID";
                Recordset val2 = DataMethods.grsGetDBRecordset(oClientInfo, text, tableName, whereClause, "", "", (wfEnumDataSources)2);
                if (!val2.EOF)
                {
                    if (DynamicObjectTools.gbInit(val, val2))
                    {
                        return val;
                    }
                }
            }
        
            return val;
        }

        /// <summary>
        /// Returns the distinct orders that own positions referenced by the positions of lOrderID
        /// through ReferencePosID, using the purchase or sales tables and columns depending on
        /// lOrderType.
        /// </summary>
        internal static Recordset getParentReferenceOrders(ClientInfo oClientInfo, int lOrderID, ZUGFeRDEnums.wfOrderType lOrderType)
        {
            string text = null;
            string tableName = null;
            string whereClause = null;
            switch (lOrderType)
            {
                case ZUGFeRDEnums.wfOrderType.Purchase:
                    tableName = "tdPurchaseOrders";
                    text = "OrderID,OrderType,OrderNumber,BookingDate,DeliveryDate,ValidTo,OrderDate,SupplierDate,DeliveryDateConfirmation,SupplierValutaDate";
                    // Nested selects: positions of the given order supply ReferencePosID values,
                    // those position IDs give their OrderIDs, and those orders are returned.
                    whereClause = "OrderID IN (SELECT DISTINCT OrderID FROM tdPurchaseOrderPos WHERE OrderPosID IN (SELECT ReferencePosID FROM tdPurchaseOrderPos AS sop WHERE OrderID =" + lOrderID + "))";
                    break;
                case ZUGFeRDEnums.wfOrderType.Sales:
                default:
                    tableName = "tdSalesOrders";
                    text = "OrderID,OrderType,OrderNumber,BookingDate,DeliveryDate,ValidTo,ValutaDate,OrderDate,DeliveryDateExtern,ReferenceDate,DeliveryRequestDate,DeliveryDateConfirmation";
                    whereClause = "OrderID IN (SELECT DISTINCT OrderID FROM tdSalesOrderPos WHERE OrderPosID IN (SELECT ReferencePosID FROM tdSalesOrderPos AS sop WHERE OrderID =" + lOrderID + "))";
                    break;
            }

            return DataMethods.grsGetDBRecordset(oClientInfo, text, tableName, whereClause, "", "", (wfEnumDataSources)2);
        }

        /// <summary>
        /// Loads bank data either by its own ID or by customer, taking the first row returned; both
        /// IDs zero gives an empty object without a query.
        /// </summary>
        internal static DynamicObject getCustomerBankData(ClientInfo oClientInfo, int lBankDataID, int lCustomerID)
        {
            DynamicObject val = new DynamicObject();
            if (lBankDataID != 0 || lCustomerID != 0)
            {
                string whereClause;
                // A positive bank data ID wins; otherwise the customer ID is used, so a negative
                // bank data ID with customer 0 queries CustomerID=0.
                if (lBankDataID > 0)
                    whereClause = "BankDataID=" + lBankDataID;
                else
                    whereClause = "CustomerID=" + lCustomerID;
                // Sorted by DefaultBank then BankCollection, and only the first row found is
                // loaded into the object.
                Recordset val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBankData", whereClause, "", "DefaultBank,BankCollection", (wfEnumDataSources)2);
                if (!val2.EOF)
                {
                    if (DynamicObjectTools.gbInit(val, val2))
                    {
                        // Spaces are stripped only from properties that exist in the loaded row,
                        // so absent columns are not added.
                        if (val.bPropExists("BankBIC")) val.set_Prop("BankBIC", val.get_sProp("BankBIC", "").Replace(" ", string.Empty));
                        if (val.bPropExists("BankAccountNumber")) val.set_Prop("BankAccountNumber", val.get_sProp("BankAccountNumber", "").Replace(" ", string.Empty));
                        if (val.bPropExists("BankIBAN")) val.set_Prop("BankIBAN", val.get_sProp("BankIBAN", "").Replace(" ", string.Empty));
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Supplier counterpart of getCustomerBankData using tdBankDataS; IDs of 0 or less on both
        /// sides give an empty object without any query.
        /// </summary>
        internal static DynamicObject getSupplierBankData(ClientInfo oClientInfo, int lBankDataID, int lSupplierID)
        {
            DynamicObject val = new DynamicObject();
            string whereClause = string.Empty;
            string tableName = "tdBankDataS";
            string text = string.Empty;
            // Sorting by DefaultBank and BankCollection applies only to the lookup by supplier; a
            // lookup by bank data ID is unsorted.
            if (lBankDataID > 0)
                whereClause = "BankDataID=" + lBankDataID;
            else if (lSupplierID > 0)
            {
                whereClause = "SupplierID=" + lSupplierID;
                text = "DefaultBank,BankCollection";
            }
            Recordset val2 = null;
            if (!string.IsNullOrEmpty(whereClause))
                val2 = DataMethods.grsGetDBRecordset(oClientInfo, "*", tableName, whereClause, "", text, (wfEnumDataSources)2);
            if (val2 != null && !val2.EOF)
            {
                if (DynamicObjectTools.gbInit(val, val2))
                {
                    if (val.bPropExists("BankBIC")) val.set_Prop("BankBIC", val.get_sProp("BankBIC", "").Replace(" ", string.Empty));
                    if (val.bPropExists("BankAccountNumber")) val.set_Prop("BankAccountNumber", val.get_sProp("BankAccountNumber", "").Replace(" ", string.Empty));
                    if (val.bPropExists("BankIBAN")) val.set_Prop("BankIBAN", val.get_sProp("BankIBAN", "").Replace(" ", string.Empty));
                }
            }
            return val;
        }

        /// <summary>
        /// Reads a fixed set of fourteen company properties for one division and returns them as
        /// properties named after PropertyName, each holding its string value.
        /// </summary>
        public static DynamicObject getMainGeneralProperties(ClientInfo oClientInfo, int lDivisionNr)
        {
            StringBuilder stringBuilder = new StringBuilder("DivisionNr=" + lDivisionNr + " AND PropertyName IN (");
            stringBuilder.Append("'DatabaseDesc',");
            stringBuilder.Append("'Street',");
            stringBuilder.Append("'Country',");
            stringBuilder.Append("'PostalCode',");
            stringBuilder.Append("'City',");
            stringBuilder.Append("'InternalCurrUnit',");
            stringBuilder.Append("'InternalLanguage',");
            stringBuilder.Append("'EUVATNumber',");
            stringBuilder.Append("'TaxNumber',");
            stringBuilder.Append("'DUNSNumber',");
            stringBuilder.Append("'EMail',");
            stringBuilder.Append("'PhoneNr',");
            stringBuilder.Append("'FaxNr',");
            stringBuilder.Append("'AddressLine')");
            // Item 0 is PropertyName and item 1 PropertyValue; names with no row in the table are
            // simply absent from the result.
            FastRecordset val = DataMethods.gfrsGetFastRecordset(oClientInfo, "PropertyName,PropertyValue", "tdGeneralProperties", stringBuilder.ToString(), "", "", (wfEnumDataSources)2);
            DynamicObject val2 = new DynamicObject();
            while (!val.EOF)
            {
                val2.set_Prop(val[0].sValue, val[1].sValue);
                val.MoveNext();
            }
            return val2;
        }

        /// <summary>
        /// Returns the MainPosID of the only position in the referenced purchase order that carries
        /// lProductID; sales orders, no match or several matches all give 0.
        /// </summary>
        internal static int lGetReferenceMainPosID(ClientInfo oClientinfo, ZUGFeRDEnums.wfOrderType wfOrderType, int lReferencedOrderID, int lProductID)
        {
            string whereClause = null;
            string sShortcut = "MainPosID";
            string tableName = null;
            switch (wfOrderType)
            {
                case ZUGFeRDEnums.wfOrderType.Sales:
                    break;
                case ZUGFeRDEnums.wfOrderType.Purchase:
                    tableName = "tdPurchaseOrderPos";
                    whereClause = "OrderID=" + lReferencedOrderID + " AND ProductID=" + lProductID;
                    FastRecordset val = DataMethods.gfrsGetFastRecordset(oClientinfo, sShortcut, tableName, whereClause, "", "", (wfEnumDataSources)2);
                    // Requires exactly one row, so an ambiguous product in the referenced order
                    // yields 0 instead of an arbitrary position.
                    if (!val.EOF && val.RecordCount == 1)
                    {
                        return val[0].lValue;
                    }

                    break;
            }

            return 0;
        }

        /// <summary>
        /// Finds the variant of lProductID that matches the referenced product, trying EAN, then
        /// the name, then the description, and returning the first positive ID or the last lookup's
        /// result; product 0 returns 0 without any query.
        /// </summary>
        internal static int lGetVariantID(ClientInfo oClientinfo, int lProductID, ReferencedProductType oReferencedProduct, int lID)
        {
            if (lProductID == 0)
            {
                return 0;
            }

            int num = 0;
            string arg = "ProductID=" + lProductID;
            // The EAN search runs when the identifier key is empty or the fixed scheme key set by
            // ReferencedProductType; a default GlobalID has a null value and skips it.
            if (string.IsNullOrEmpty(oReferencedProduct.GlobalID.Key) || oReferencedProduct.GlobalID.Key == "0160")
            {
                string value = oReferencedProduct.GlobalID.Value;
                if (!string.IsNullOrEmpty(value))
                {
                    QueryParams oQueryParams = new QueryParams("EANNumber", value);
                    // EAN is looked up first among unit variants by UnitEANNumber, then among
                    // variants by EANNumber, with the value passed as a query parameter.
                    num = DataMethods.glGetDBValuePQ(oClientinfo, "VariantID", "tdProductUnitVariants", arg + " AND UnitEANNumber=@EANNumber", oQueryParams);
                    if (num == 0)
                        num = DataMethods.glGetDBValuePQ(oClientinfo, "VariantID", "tdProductVariants", arg + " AND EANNumber=@EANNumber", oQueryParams);
                    if (num > 0)
                    {
                        return num;
                    }
                }
            }

            // Name is tried as the supplier purchase number for supplier lID, then as AddNumber,
            // then as VariantDesc, in that order.
            if (!string.IsNullOrEmpty(oReferencedProduct.Name))
            {
                QueryParams oQueryParams2 = new QueryParams("Name", oReferencedProduct.Name);
                num = DataMethods.glGetDBValuePQ(oClientinfo, "VariantID", "tdProductSupplierVariants", arg + " AND SupplierID=" + lID + " AND ProductPurchaseNumber=@Name", oQueryParams2);
                if (num > 0)
                {
                    return num;
                }
                num = DataMethods.glGetDBValuePQ(oClientinfo, "VariantID", "tdProductVariants", arg + " AND AddNumber=@Name", oQueryParams2);
                if (num > 0)
                {
                    return num;
                }
                num = DataMethods.glGetDBValuePQ(oClientinfo, "VariantID", "tdProductVariants", arg + " AND VariantDesc=@Name", oQueryParams2);
                if (num > 0)
                {
                    return num;
                }
            }

            // The description is only compared with VariantDesc.
            if (!string.IsNullOrEmpty(oReferencedProduct.Description))
            {
                QueryParams oQueryParams3 = new QueryParams("Name", oReferencedProduct.Description);
                num = DataMethods.glGetDBValuePQ(oClientinfo, "VariantID", "tdProductVariants", arg + " AND VariantDesc=@Name", oQueryParams3);
                if (num > 0)
                {
                    return num;
                }
            }

            return num;
        }

        /// <summary>
        /// EAN for a product, preferring the unit EAN for sUnit from tdProductUnits, then
        /// tdProductUnitVariants, then the product's own EANNumber; a product ID below 1 gives an
        /// empty string.
        /// </summary>
        internal static string sGetProductEANNumber(ClientInfo oClientinfo, int lProductID, string sUnit)
        {
            string text = string.Empty;
            if (lProductID < 1)
            {
                return string.Empty;
            }

            QueryParams oQueryParams = new QueryParams("ProductID", lProductID);
            // With no unit both unit tables are skipped and only the product EAN is read.
            if (sUnit.bIsNotNullOrEmpty())
            {
                oQueryParams.AddParamString("Unit", sUnit);
                text = DataMethods.gsGetDBValuePQ(oClientinfo, "UnitEANNumber", "tdProductUnits", "ProductID=@ProductID AND Unit=@Unit", oQueryParams);
                if (text.bIsNullOrEmpty())
                {
                    text = DataMethods.gsGetDBValuePQ(oClientinfo, "UnitEANNumber", "tdProductUnitVariants", "ProductID=@ProductID AND Unit=@Unit", oQueryParams);
                }
            }

            if (text.bIsNullOrEmpty())
            {
                text = DataMethods.gsGetDBValuePQ(oClientinfo, "EANNumber", "tdProducts", "ProductID=@ProductID", oQueryParams);
            }
            return text;
        }

        internal static string sGetProductEANNumber(ClientInfo oClientinfo, int lProductID)
        {
            return sGetProductEANNumber(oClientinfo, lProductID, string.Empty);
        }

        /// <summary>
        /// Overwrites name, city, streets and postal code of one address with the trade party's
        /// values, clears the stored map coordinates and stamps change date and user. Returns true
        /// only when exactly one row was updated.
        /// </summary>
        public static bool gbUpdateAddress(ClientInfo oClientInfo, int lAddressID, ZUGFeRDHelper.TradePartyType oTradeParty)
        {
            string tableName = "tdAddresses";
            string whereClause = "AddressID=" + lAddressID;
            string text = oTradeParty.PostcodeCode;
            StringBuilder stringBuilder = new StringBuilder("ChangeDate=" + DateTime.Now.gsDateTime2Sql());
            // MapLat and MapLng are set to NULL because the address text changes and any stored
            // coordinates would no longer fit it.
            stringBuilder.Append(",MapLat=NULL,MapLng=NULL,ChangeUser=");
            stringBuilder.Append(oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
            stringBuilder.Append(",Name1=");
            stringBuilder.Append(oTradeParty.Name.gs2Sql(50));
            stringBuilder.Append(",City=");
            stringBuilder.Append(oTradeParty.CityName.gs2Sql(50));
            stringBuilder.Append(",Street=");
            stringBuilder.Append(oTradeParty.LineOne.gs2Sql(50));
            stringBuilder.Append(",Street2=");
            stringBuilder.Append(oTradeParty.LineTwo.gs2Sql(50));
            stringBuilder.Append(",PostalCode=");
            stringBuilder.Append(text.gs2Sql(20));
            return DataMethods2.glDBUpdate(oClientInfo, tableName, stringBuilder.ToString(), whereClause) == 1;
        }

        /// <summary>
        /// Returns lAddressId when the stored address equals the trade party in all five fields,
        /// otherwise 0. An empty or null field on the trade party matches a stored NULL or empty
        /// string.
        /// </summary>
        public static int glCheckAddress(ClientInfo oClientInfo, int lAddressId, ZUGFeRDHelper.TradePartyType oTradeParty)
        {
            string tableName = "tdAddresses";
            string whereClause = "AddressID=" + lAddressId;
            if (string.IsNullOrEmpty(oTradeParty.Name))
                whereClause = whereClause.gsClauseAnd("(Name1 IS NULL OR Name1='')");
            else
                whereClause = whereClause.gsClauseAnd("Name1=" + oTradeParty.Name.gs2Sql());
            if (string.IsNullOrEmpty(oTradeParty.CityName))
                whereClause = whereClause.gsClauseAnd("(City IS NULL OR City='')");
            else
                whereClause = whereClause.gsClauseAnd("City=" + oTradeParty.CityName.gs2Sql());
            if (string.IsNullOrEmpty(oTradeParty.LineOne))
                whereClause = whereClause.gsClauseAnd("(Street IS NULL OR Street='')");
            else
                whereClause = whereClause.gsClauseAnd("Street=" + oTradeParty.LineOne.gs2Sql());
            if (string.IsNullOrEmpty(oTradeParty.LineTwo))
                whereClause = whereClause.gsClauseAnd("(Street2 IS NULL OR Street2='')");
            else
                whereClause = whereClause.gsClauseAnd("Street2=" + oTradeParty.LineTwo.gs2Sql());
            if (string.IsNullOrEmpty(oTradeParty.PostcodeCode))
                whereClause = whereClause.gsClauseAnd("(PostalCode IS NULL OR PostalCode='')");
            else
                whereClause = whereClause.gsClauseAnd("PostalCode=" + oTradeParty.PostcodeCode.gs2Sql());
            return DataMethods.glGetDBValue(oClientInfo, "AddressID", tableName, whereClause, 0, (wfEnumDataSources)2);
        }

        /// <summary>
        /// Order type 1 reads the supplier's address; every other value, including 0, reads the
        /// customer's.
        /// </summary>
        public static int glGetAddressId(ClientInfo oClientInfo, int lTradePartyId, int lOrderType)
        {
            switch (lOrderType)
            {
                default:
                    return DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lTradePartyId, 0, (wfEnumDataSources)2);
                case 1:
                    return DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSuppliers", "SupplierID=" + lTradePartyId, 0, (wfEnumDataSources)2);
            }
        }

        /// <summary>
        /// Matches bank data by account number together with bank number, or by IBAN, with spaces
        /// removed on both sides so "AB 12" matches a stored "AB12".
        /// </summary>
        internal static string msGetScanBankDataClause(string sBankAccountNumber, string sBankNumber, string sBankIBAN)
        {
            return "(replace(BankAccountNumber, ' ', '')=replace(" + sBankAccountNumber.gs2Sql() + ", ' ', '') AND replace(BankNumber, ' ', '')=replace(" + sBankNumber.gs2Sql() + ", ' ', ''))  OR (replace(BankIBAN, ' ', '')=replace(" + sBankIBAN.gs2Sql() + ", ' ', ''))";
        }

        /// <summary>
        /// IBAN-only variant of the clause above, again ignoring spaces on both sides.
        /// </summary>
        internal static string msGetScanBankDataClause(string sBankIBAN)
        {
            return "(replace(BankIBAN, ' ', '')=replace(" + sBankIBAN.gs2Sql() + ", ' ', ''))";
        }

        /// <summary>
        /// Joins two name parts with one space, dropping empty parts. Example: "A" and "B" give "A
        /// B", "" and "B" give "B", "A" and null give "A"; when both are empty or null, sName2 is
        /// returned as given.
        /// </summary>
        internal static string sGetName(string sName1, string sName2)
        {
            string text = sName1;
            if (string.IsNullOrEmpty(text))
            {
                text = sName2;
            }
            else if (!string.IsNullOrEmpty(sName2))
            {
                text = text + " " + sName2;
            }

            return text;
        }

        /// <summary>
        /// Builds a readable payment text for a purchase order from its payments, collection types,
        /// cash discount tiers and payment target, translated into the order language. Any
        /// exception is logged and the text built so far is returned.
        /// </summary>
        internal static string sGetPaymentText(ClientInfo oClientInfo, Purchase.Orders.PurchaseOrder oPurchaseOrder)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string sLanguage;
            string sCollectionType;
            bool bPrintCashDiscount = false;
            string sCollectionTypeDesc = "";
            try
            {
                string sCurrUnit;
                DynamicObject val = new DynamicObject();
                val.set_Prop("Order", oPurchaseOrder);
                string result = string.Empty;
                // A before-event handler can supply the whole text in result; when it does,
                // nothing else is computed.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrder", "GetPaymentText", "", val, ref result);
                if (result.bIsNotNullOrEmpty())
                    return result;
                // An order without payments gives an empty string.
                if (oPurchaseOrder.Payments.lCount() < 1)
                    return "";
                sLanguage = oPurchaseOrder.oMember.get_sProp("Language", "");
                // Optional text that replaces the days count when a cash discount tier has a
                // duration of 0.
                string text2 = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PaymentFirstNullText");
                if (text2.bIsNotNullOrEmpty()) text2 = Dictionary.gsTranslateUserLanguage(oClientInfo, text2, sLanguage);
                foreach (dorrador.TalsaLor.Purchase.Orders.PurchaseOrderPayment oPayment in oPurchaseOrder.Payments)
                {
                    // A payment with no CollectionType keeps bPrintCashDiscount and
                    // sCollectionTypeDesc from the previous payment, since both are declared
                    // outside the loop.
                    sCollectionType = oPayment.oMember.get_sProp("CollectionType", "");
                    if (sCollectionType.bIsNotNullOrEmpty())
                    {
                        bPrintCashDiscount = DataMethods.glGetDBValue(oClientInfo, "PrintCashDiscount", "tdCollectionTypes", "CollectionTypeID=" + sCollectionType.gs2Sql(), 0, (wfEnumDataSources)2) != 0;
                        sCollectionTypeDesc = DataMethods.gsGetDBValue(oClientInfo, "CollectionTypeDesc", "tdCollectionTypes", "CollectionTypeID=" + sCollectionType.gs2Sql(), "", (wfEnumDataSources)2);
                    }

                    val = new DynamicObject();
                    val.set_Prop("Payment", oPayment);
                    val.set_Prop("Order", oPurchaseOrder);
                    // A handler can set IntroText on the object; otherwise the Sales_PaymentText
                    // property and the collection type description are translated and appended.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderInfo", "PaymentextIntro", "", val);
                    if (val.get_sProp("IntroText", "").bIsNotNullOrEmpty())
                        stringBuilder.Append(val.get_sProp("IntroText", ""));
                    else
                    {
                        string sResult = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PaymentText", (object)"");
                        stringBuilder.Append(Dictionary.gsTranslateUserLanguage(oClientInfo, sResult, sLanguage));
                        stringBuilder.Append(" " + Dictionary.gsTranslateUserLanguage(oClientInfo, sCollectionTypeDesc, sLanguage));
                    }

                    // The payment sum is only written here when the collection type does not print
                    // cash discount and the order has more than one payment.
                    if (!bPrintCashDiscount && oPurchaseOrder.Payments.lCount() > 1)
                    {
                        sCurrUnit = oPurchaseOrder.oMember.get_sProp("CurrUnit", "");
                        string text3 = DataMethods.gsGetDBValue(oClientInfo, "CurrSign", "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql(), "", (wfEnumDataSources)2);
                        decimal cProp = oPayment.oMember.get_cProp("PaymentSum", decimal.Zero);
                        stringBuilder.Append(Currencies.gsCurrFormat(oClientInfo, cProp, sCurrUnit) + " " + text3);
                    }

                    // The valuta date is appended only when it differs from the order date and the
                    // OrderPrint_NoValutaDate property is not set.
                    DateTime dtProp = oPayment.oMember.get_dtProp("ValutaDate", new DateTime(0L));
                    if (dtProp != oPurchaseOrder.oMember.get_dtProp("OrderDate", new DateTime(0L)) && !GeneralProperties.gbGetGeneralProperty(oClientInfo, "OrderPrint_NoValutaDate", false))
                    {
                        stringBuilder.Append(Dictionary.gsTranslateUserLanguage(oClientInfo, "Valutadatum", sLanguage));
                        stringBuilder.Append(dtProp);
                    }

                    string text4 = Dictionary.gsTranslateUserLanguage(oClientInfo, "Tage", sLanguage);
                    string text5 = Dictionary.gsTranslateUserLanguage(oClientInfo, "Tag", sLanguage);
                    string text6 = Dictionary.gsTranslateUserLanguage(oClientInfo, "Skonto", sLanguage);
                    string text7 = Dictionary.gsTranslateUserLanguage(oClientInfo, "ohne Abzug", sLanguage);
                    string text8 = Dictionary.gsTranslateUserLanguage(oClientInfo, "bis", sLanguage);
                    sCurrUnit = oPurchaseOrder.oMember.get_sProp("CurrUnit", "");
                    string text9 = DataMethods.gsGetDBValue(oClientInfo, "CurrSign", "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql(), "", (wfEnumDataSources)2);
                    // Bit 4 of the order type's StateOutput decides whether each term also shows
                    // its end date, the valuta date plus the term's days.
                    bool flag = (4 & DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdPurchaseOrderTypes", "OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0), 0, (wfEnumDataSources)2)) != 0;
                    dtProp = oPayment.oMember.get_dtProp("ValutaDate", new DateTime(0L));
                    int num = 0;
                    // First cash discount tier; a percent of 0 or less skips it entirely.
                    decimal num2 = oPayment.oMember.get_cProp("CashDiscountPercent1", decimal.Zero);
                    if (num2 > decimal.Zero)
                    {
                        num = oPayment.oMember.get_lProp("CashDiscountDuration1", 0);
                        // A duration of 0 uses the first-null text when one exists; 1 uses the
                        // singular day word and any other count the plural.
                        if (num == 0 && text2.bIsNotNullOrEmpty())
                            stringBuilder.Append(text2);
                        else if (num == 1)
                            stringBuilder.Append(num + " " + text5);
                        else
                            stringBuilder.Append(num + " " + text4);

                        if (flag)
                            stringBuilder.Append(" ( " + text8 + " " + DataTypeFunctions.DateAdd("d", (double)num, dtProp) + " )");

                        stringBuilder.Append(DataTypeFunctions.gsCStr(num2) + " % " + text6);
                        // Sum after discount, cash-rounded in the order currency. Example:
                        // PaymentSum 1000 and 2 percent give 1000 * 98 / 100 = 980.
                        decimal cDiscountSum = Currencies.gcCurrRoundCash(oClientInfo, oPayment.oMember.get_cProp("PaymentSum", decimal.Zero) * (new decimal(100) - num2) / new decimal(100), sCurrUnit);
                        stringBuilder.Append(Currencies.gsCurrFormat(oClientInfo, cDiscountSum, sCurrUnit) + " " + text9);
                    }

                    // Second tier, built the same way as the first and only when its percent is
                    // above 0.
                    num2 = oPayment.oMember.get_cProp("CashDiscountPercent2", decimal.Zero);
                    if (num2 > decimal.Zero)
                    {
                        num = oPayment.oMember.get_lProp("CashDiscountDuration2", 0);
                        if (num == 0 && text2.bIsNotNullOrEmpty())
                            stringBuilder.Append(text2);
                        else if (num == 1)
                            stringBuilder.Append(num + " " + text5);
                        else
                            stringBuilder.Append(num + " " + text4);
                        if (flag)
                            stringBuilder.Append(" ( " + text8 + " " + DataTypeFunctions.DateAdd("d", (double)num, dtProp) + " )");
                        stringBuilder.Append(DataTypeFunctions.gsCStr(num2) + " % " + text6);
                        decimal cDiscountSum = Currencies.gcCurrRoundCash(oClientInfo, oPayment.oMember.get_cProp("PaymentSum", decimal.Zero) * (new decimal(100) - num2) / new decimal(100), sCurrUnit);
                        stringBuilder.Append(Currencies.gsCurrFormat(oClientInfo, cDiscountSum, sCurrUnit) + " " + text9);
                    }

                    // The net payment target closes each payment's text.
                    num = oPayment.oMember.get_lProp("PaymentTarget", 0);
                    string text10 = "";
                    // A target of 0 uses the Sales_PaymentNullText property when set; if that is
                    // empty, the text falls back to days, optional end date and the full sum.
                    if (num == 0)
                        text10 = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Sales_PaymentNullText", (object)"");
                    if (text10.bIsNullOrEmpty())
                    {
                        if (num == 1)
                            stringBuilder.Append(num + " " + text5);
                        else
                            stringBuilder.Append(num + " " + text4);
                        if (flag)
                            stringBuilder.Append(" ( " + text8 + " " + DataTypeFunctions.DateAdd("d", (double)num, dtProp) + " )");
                        stringBuilder.Append(text7);
                        decimal cProp2 = oPayment.oMember.get_cProp("PaymentSum", decimal.Zero);
                        stringBuilder.Append(Currencies.gsCurrFormat(oClientInfo, cProp2, sCurrUnit) + " " + text9);
                    }
                    else
                        stringBuilder.Append(Dictionary.gsTranslateUserLanguage(oClientInfo, text10, sLanguage));
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the method still returns whatever text was built
                // before the failure.
                oClientInfo.LogSysEvent("Error in ZUGFeRDHelper.sGetPaymentText: " + ex.Message);
            }
            return stringBuilder.ToString();
        }
    }
}
