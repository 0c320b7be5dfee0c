/*
 * Maps the parsed classes of four ZUGFeRD schema variants (ZUGFeRD1, ZUGFeRD2, ZUGFeRD21,
 * ZUGFeRD211) onto the helper's own product, trade-party and payment-condition types. It also
 * resolves document data to database keys: tax keys, referenced purchase orders, products,
 * suppliers, customers and addresses. Each task has one overload per variant with nearly the same
 * body. Format 1 holds lists where the newer formats hold single elements, so its overloads take
 * the first entry or loop over all of them. Lookups quote text through gs2Sql, try in a fixed
 * order and return the first key above 0. No state is kept between calls.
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
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211;
using dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1;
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
        internal partial class ReferencedProductType
        {
            /// <summary>
            /// Any part whose source list is null or empty is not assigned here. The matching field
            /// keeps whatever value it had before the constructor body ran.
            /// </summary>
            public ReferencedProductType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.ReferencedProductType oReferencedProduct)
            {
                // Format 1 allows lists here. Only the first GlobalID, Name and Description are
                // used.
                if (oReferencedProduct.GlobalID != null && oReferencedProduct.GlobalID.Count > 0)
                {
                    // The scheme ID becomes the pair's key and the identifier text its value. Only
                    // index 0 is read, and the Count checks guard it against an empty list.
                    globalID = new KeyValuePair<string, string>(oReferencedProduct.GlobalID[0].schemeID, oReferencedProduct.GlobalID[0].Value);
                }

                if (oReferencedProduct.Name != null && oReferencedProduct.Name.Count > 0)
                {
                    name = oReferencedProduct.Name[0].Value;
                }

                if (oReferencedProduct.Description != null && oReferencedProduct.Description.Count > 0)
                {
                    description = oReferencedProduct.Description[0].Value;
                }
            }

            /// <summary>
            /// ZUGFeRD2 carries single elements, so each part is copied when it is present and no
            /// index or Count test is needed.
            /// </summary>
            public ReferencedProductType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.ReferencedProductType oReferencedProduct)
            {
                if (oReferencedProduct.GlobalID != null)
                {
                    // Same pair layout as in format 1: schemeID as key, identifier text as value.
                    globalID = new KeyValuePair<string, string>(oReferencedProduct.GlobalID.schemeID, oReferencedProduct.GlobalID.Value);
                }

                if (oReferencedProduct.Name != null)
                {
                    name = oReferencedProduct.Name.Value;
                }

                if (oReferencedProduct.Description != null)
                {
                    description = oReferencedProduct.Description.Value;
                }
            }

            /// <summary>
            /// Same mapping as the ZUGFeRD2 constructor, applied to the ZUGFeRD21 classes.
            /// </summary>
            public ReferencedProductType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.ReferencedProductType oReferencedProduct)
            {
                if (oReferencedProduct.GlobalID != null)
                {
                    globalID = new KeyValuePair<string, string>(oReferencedProduct.GlobalID.schemeID, oReferencedProduct.GlobalID.Value);
                }

                if (oReferencedProduct.Name != null)
                {
                    name = oReferencedProduct.Name.Value;
                }

                if (oReferencedProduct.Description != null)
                {
                    description = oReferencedProduct.Description.Value;
                }
            }

            /// <summary>
            /// Same mapping as the ZUGFeRD2 constructor, applied to the ZUGFeRD211 classes.
            /// </summary>
            public ReferencedProductType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.ReferencedProductType oReferencedProduct)
            {
                if (oReferencedProduct.GlobalID != null)
                {
                    globalID = new KeyValuePair<string, string>(oReferencedProduct.GlobalID.schemeID, oReferencedProduct.GlobalID.Value);
                }

                if (oReferencedProduct.Name != null)
                {
                    name = oReferencedProduct.Name.Value;
                }

                if (oReferencedProduct.Description != null)
                {
                    description = oReferencedProduct.Description.Value;
                }
            }
        }

        public partial class TradePartyType
        {
            /// <summary>
            /// Name and address parts are copied one at a time. Each missing element leaves its
            /// field unassigned, and a missing PostalTradeAddress skips all four address fields
            /// together.
            /// </summary>
            public TradePartyType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePartyType oTradeParty)
            {
                if (oTradeParty.Name != null)
                    _name = oTradeParty.Name.Value;

                // The null check on the address object comes before any of its parts are read, so
                // a party with a name but no address still maps without error.
                if (oTradeParty.PostalTradeAddress != null)
                {
                    if (oTradeParty.PostalTradeAddress.LineOne != null)
                        _lineOne = oTradeParty.PostalTradeAddress.LineOne.Value;

                    if (oTradeParty.PostalTradeAddress.LineTwo != null)
                        _lineTwo = oTradeParty.PostalTradeAddress.LineTwo.Value;

                    if (oTradeParty.PostalTradeAddress.CityName != null)
                        _cityName = oTradeParty.PostalTradeAddress.CityName.Value;

                    // Format 1 can carry several postcodes. GetFirstPostcodeCode picks the first
                    // one.
                    if (oTradeParty.PostalTradeAddress.PostcodeCode != null)
                        _postcodeCode = oTradeParty.PostalTradeAddress.GetFirstPostcodeCode();
                }
            }
                        
            /// <summary>
            /// In ZUGFeRD2 the postcode is a single element, so its Value is taken directly instead
            /// of through GetFirstPostcodeCode.
            /// </summary>
            public TradePartyType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePartyType oTradeParty)
            {
                if (oTradeParty.Name != null)
                    _name = oTradeParty.Name.Value;

                if (oTradeParty.PostalTradeAddress != null)
                {
                    if (oTradeParty.PostalTradeAddress.LineOne != null)
                        _lineOne = oTradeParty.PostalTradeAddress.LineOne.Value;

                    if (oTradeParty.PostalTradeAddress.LineTwo != null)
                        _lineTwo = oTradeParty.PostalTradeAddress.LineTwo.Value;

                    if (oTradeParty.PostalTradeAddress.CityName != null)
                        _cityName = oTradeParty.PostalTradeAddress.CityName.Value;

                    if (oTradeParty.PostalTradeAddress.PostcodeCode != null)
                        _postcodeCode = oTradeParty.PostalTradeAddress.PostcodeCode.Value;
                }
            }

            /// <summary>
            /// Same per-field copying as the ZUGFeRD2 constructor, applied to the ZUGFeRD21
            /// classes.
            /// </summary>
            public TradePartyType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePartyType oTradeParty)
            {
                if (oTradeParty.Name != null)
                    _name = oTradeParty.Name.Value;

                if (oTradeParty.PostalTradeAddress != null)
                {
                    if (oTradeParty.PostalTradeAddress.LineOne != null)
                        _lineOne = oTradeParty.PostalTradeAddress.LineOne.Value;

                    if (oTradeParty.PostalTradeAddress.LineTwo != null)
                        _lineTwo = oTradeParty.PostalTradeAddress.LineTwo.Value;

                    if (oTradeParty.PostalTradeAddress.CityName != null)
                        _cityName = oTradeParty.PostalTradeAddress.CityName.Value;

                    if (oTradeParty.PostalTradeAddress.PostcodeCode != null)
                        _postcodeCode = oTradeParty.PostalTradeAddress.PostcodeCode.Value;
                }
            }

            /// <summary>
            /// Same per-field copying as the ZUGFeRD2 constructor, applied to the ZUGFeRD211
            /// classes.
            /// </summary>
            public TradePartyType(dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePartyType oTradeParty)
            {
                if (oTradeParty.Name != null)
                    _name = oTradeParty.Name.Value;

                if (oTradeParty.PostalTradeAddress != null)
                {
                    if (oTradeParty.PostalTradeAddress.LineOne != null)
                        _lineOne = oTradeParty.PostalTradeAddress.LineOne.Value;

                    if (oTradeParty.PostalTradeAddress.LineTwo != null)
                        _lineTwo = oTradeParty.PostalTradeAddress.LineTwo.Value;

                    if (oTradeParty.PostalTradeAddress.CityName != null)
                        _cityName = oTradeParty.PostalTradeAddress.CityName.Value;

                    if (oTradeParty.PostalTradeAddress.PostcodeCode != null)
                        _postcodeCode = oTradeParty.PostalTradeAddress.PostcodeCode.Value;
                }
            }

        }

        public partial class PaymentConditions
        {
            /// <summary>
            /// A null or empty terms array gives an empty Conditions list, never null.
            /// </summary>
            public PaymentConditions(DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentTermsType[] oTradePaymentTerms)
                : this()
            {
                // A null array and an empty array both skip the loop, so Conditions receives no
                // entries.
                if (oTradePaymentTerms != null && oTradePaymentTerms.Length != 0)
                {
                    // The counter is raised before each use, so indexes start at 1. For example,
                    // three terms give conditions with indexes 1, 2 and 3 in array order.
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(num, dtBookingDate, oTradePaymentTerm));
                    }
                }
            }

            /// <summary>
            /// Same numbering and null handling as the ZUGFeRD21 overload, applied to ZUGFeRD211
            /// terms.
            /// </summary>
            public PaymentConditions(DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentTermsType[] oTradePaymentTerms)
                : this()
            {
                if (oTradePaymentTerms != null && oTradePaymentTerms.Length != 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(num, dtBookingDate, oTradePaymentTerm));
                    }
                }
            }

            /// <summary>
            /// Same numbering and null handling as the ZUGFeRD21 overload, applied to ZUGFeRD2
            /// terms.
            /// </summary>
            public PaymentConditions(DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType[] oTradePaymentTerms)
                : this()
            {
                if (oTradePaymentTerms != null && oTradePaymentTerms.Length != 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(num, dtBookingDate, oTradePaymentTerm));
                    }
                }
            }

            /// <summary>
            /// Format 1 passes a List, so Count is tested instead of Length. The numbering from 1
            /// is the same as in the array overloads.
            /// </summary>
            public PaymentConditions(DateTime dtBookingDate, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType> oTradePaymentTerms)
                : this()
            {
                if (oTradePaymentTerms != null && oTradePaymentTerms.Count > 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(num, dtBookingDate, oTradePaymentTerm));
                    }
                }
            }

            /// <summary>
            /// These overloads also match each term against tdPaymentConditions. They pass
            /// lDefaultPaymentCondition on as the fallback when no match is found.
            /// </summary>
            public PaymentConditions(ClientInfo oClientInfo, DateTime dtBookingDate, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType> oTradePaymentTerms, int lDefaultPaymentCondition, string sPaymentCode)
                : this()
            {
                // Every term receives the same lDefaultPaymentCondition and sPaymentCode. Only the
                // running index and the term itself differ between the conditions created here.
                if (oTradePaymentTerms != null && oTradePaymentTerms.Count > 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        // This calls the six-argument PaymentCondition constructor. That
                        // constructor first parses the term through the three-argument one and
                        // only then calls gbSetPaymentCondition.
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(oClientInfo, num, dtBookingDate, oTradePaymentTerm, lDefaultPaymentCondition, sPaymentCode));
                    }
                }
            }

            /// <summary>
            /// Same loop as the format 1 overload with ClientInfo, over a ZUGFeRD2 array.
            /// </summary>
            public PaymentConditions(ClientInfo oClientInfo, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType[] oTradePaymentTerms, int lDefaultPaymentCondition, string sPaymentCode)
                : this()
            {
                if (oTradePaymentTerms != null && oTradePaymentTerms.Length != 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(oClientInfo, num, dtBookingDate, oTradePaymentTerm, lDefaultPaymentCondition, sPaymentCode));
                    }
                }
            }

            /// <summary>
            /// Same loop as the format 1 overload with ClientInfo, over a ZUGFeRD21 array.
            /// </summary>
            public PaymentConditions(ClientInfo oClientInfo, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentTermsType[] oTradePaymentTerms, int lDefaultPaymentCondition, string sPaymentCode)
                : this()
            {
                if (oTradePaymentTerms != null && oTradePaymentTerms.Length != 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(oClientInfo, num, dtBookingDate, oTradePaymentTerm, lDefaultPaymentCondition, sPaymentCode));
                    }
                }
            }

            /// <summary>
            /// Same loop as the format 1 overload with ClientInfo, over a ZUGFeRD211 array.
            /// </summary>
            public PaymentConditions(ClientInfo oClientInfo, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentTermsType[] oTradePaymentTerms, int lDefaultPaymentCondition, string sPaymentCode)
                : this()
            {
                if (oTradePaymentTerms != null && oTradePaymentTerms.Length != 0)
                {
                    int num = 0;
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentTermsType oTradePaymentTerm in oTradePaymentTerms)
                    {
                        num++;
                        this.Conditions.Add(new dorrador.TalsaLor.Sales.OrderTools.ZUGFeRDHelper.PaymentCondition(oClientInfo, num, dtBookingDate, oTradePaymentTerm, lDefaultPaymentCondition, sPaymentCode));
                    }
                }
            }

        }

        public partial class PaymentCondition
        {
            /// <summary>
            /// Dates missing in the source stay DateTime.MinValue. The later steps rely on that to
            /// pick the fallbacks.
            /// </summary>
            public PaymentCondition(int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentTermsType oTradePaymentTerm)
            {
                // lIndex is the position the caller passes. PaymentConditions counts it from 1.
                this.lIndex = lIndex;
                // Without a description, ConditionDesc is not created here and only sConditionDesc
                // is set to an empty string. With a description, sConditionDesc and the one-entry
                // ConditionDesc hold the same text.
                if (oTradePaymentTerm.Description == null)
                {
                    sConditionDesc = string.Empty;
                }
                else
                {
                    ConditionDesc = new List<string>();
                    sConditionDesc = oTradePaymentTerm.Description.Value;
                    ConditionDesc.Add(sConditionDesc);
                }

                if (oTradePaymentTerm.DueDateDateTime != null)
                {
                    // dtGetDate turns the schema's date element into a DateTime. Without the
                    // element, dtDueDate keeps its prior value.
                    dtDueDate = oTradePaymentTerm.DueDateDateTime.dtGetDate();
                }

                if (oTradePaymentTerm.PartialPaymentAmount != null)
                    cPaymentSum = oTradePaymentTerm.PartialPaymentAmount.Value;

                if (oTradePaymentTerm.ApplicableTradePaymentDiscountTerms != null)
                {
                    // All discount fields below come from this one terms object. When it is
                    // absent, percent, basis date and period are not assigned at all.
                    dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentDiscountTermsType applicableTradePaymentDiscountTerms = oTradePaymentTerm.ApplicableTradePaymentDiscountTerms;
                    if (applicableTradePaymentDiscountTerms.CalculationPercent != null)
                        cCashDiscountPercent = applicableTradePaymentDiscountTerms.CalculationPercent.Value;

                    if (applicableTradePaymentDiscountTerms.BasisDateTime != null)
                        dtBasisDate = applicableTradePaymentDiscountTerms.BasisDateTime.dtGetDate();

                    if (applicableTradePaymentDiscountTerms.BasisPeriodMeasure != null)
                        lCashDiscountDuration = DataTypeFunctions.glCInt(applicableTradePaymentDiscountTerms.BasisPeriodMeasure.Value);

                    // When no period is given, the discount duration becomes the number of days
                    // between the basis date and the booking date. This only happens when both
                    // dates are known.
                    if (lCashDiscountDuration == 0)
                    {
                        if (dtBookingDate > DateTime.MinValue)
                        {
                            if (dtBasisDate > DateTime.MinValue)
                            {
                                // This derived day count sits outside the unit switch, so it is
                                // never multiplied by 7. A period of 0 with one of the two dates
                                // unknown stays 0.
                                lCashDiscountDuration = (int)DataTypeFunctions.DateDiff("d", dtBasisDate, dtBookingDate);
                            }
                        }
                    }
                    else
                    {
                        // The week conversion applies only to a nonzero period read from
                        // BasisPeriodMeasure. Any unit code other than WEE keeps the number as it
                        // is.
                        if (applicableTradePaymentDiscountTerms.BasisPeriodMeasure != null)
                        {
                            // A period in weeks is turned into days. Example: 2 WEE becomes 14.
                            // Any other unit code is taken as days.
                            switch (applicableTradePaymentDiscountTerms.BasisPeriodMeasure.unitCode)
                            {
                                case "WEE":
                                    lCashDiscountDuration *= 7;
                                    break;
                            }
                        }
                    }
                }

                // The valuta date is chosen in this order: the basis date, then the due date minus
                // the discount days, then the booking date. Example: due date 30 June with 14
                // discount days gives 16 June.
                if (dtBasisDate > DateTime.MinValue)
                    dtValutaDate = dtBasisDate;
                else if (dtDueDate > DateTime.MinValue)
                    dtValutaDate = dtDueDate.AddDays(-lCashDiscountDuration);
                else
                    dtValutaDate = dtBookingDate;
            }

            /// <summary>
            /// Same parsing as the ZUGFeRD21 constructor, using the ZUGFeRD211 term and
            /// discount-term classes.
            /// </summary>
            public PaymentCondition(int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentTermsType oTradePaymentTerm)
            {
                this.lIndex = lIndex;
                if (oTradePaymentTerm.Description == null)
                {
                    sConditionDesc = string.Empty;
                }
                else
                {
                    // As in ZUGFeRD21, one description gives a ConditionDesc list with exactly one
                    // entry.
                    ConditionDesc = new List<string>();
                    sConditionDesc = oTradePaymentTerm.Description.Value;
                    ConditionDesc.Add(sConditionDesc);
                }

                if (oTradePaymentTerm.DueDateDateTime != null)
                {
                    dtDueDate = oTradePaymentTerm.DueDateDateTime.dtGetDate();
                }

                if (oTradePaymentTerm.PartialPaymentAmount != null)
                    cPaymentSum = oTradePaymentTerm.PartialPaymentAmount.Value;

                if (oTradePaymentTerm.ApplicableTradePaymentDiscountTerms != null)
                {
                    dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentDiscountTermsType applicableTradePaymentDiscountTerms = oTradePaymentTerm.ApplicableTradePaymentDiscountTerms;
                    if (applicableTradePaymentDiscountTerms.CalculationPercent != null)
                        cCashDiscountPercent = applicableTradePaymentDiscountTerms.CalculationPercent.Value;

                    if (applicableTradePaymentDiscountTerms.BasisDateTime != null)
                        dtBasisDate = applicableTradePaymentDiscountTerms.BasisDateTime.dtGetDate();

                    if (applicableTradePaymentDiscountTerms.BasisPeriodMeasure != null)
                        lCashDiscountDuration = DataTypeFunctions.glCInt(applicableTradePaymentDiscountTerms.BasisPeriodMeasure.Value);

                    // When no period is given and both the booking date and the basis date are
                    // known, the period becomes their distance in days.
                    if (lCashDiscountDuration == 0)
                    {
                        if (dtBookingDate > DateTime.MinValue)
                        {
                            if (dtBasisDate > DateTime.MinValue)
                            {
                                lCashDiscountDuration = (int)DataTypeFunctions.DateDiff("d", dtBasisDate, dtBookingDate);
                            }
                        }
                    }
                    else
                    {
                        if (applicableTradePaymentDiscountTerms.BasisPeriodMeasure != null)
                        {
                            switch (applicableTradePaymentDiscountTerms.BasisPeriodMeasure.unitCode)
                            {
                                // For example, measure value 3 with unit WEE becomes 21, while
                                // value 10 with any other unit code stays 10.
                                case "WEE":
                                    lCashDiscountDuration *= 7;
                                    break;
                            }
                        }
                    }
                }

                // A basis date from the discount terms always wins, so the period does not affect
                // the valuta date in that case.
                if (dtBasisDate > DateTime.MinValue)
                    dtValutaDate = dtBasisDate;
                else if (dtDueDate > DateTime.MinValue)
                    dtValutaDate = dtDueDate.AddDays(-lCashDiscountDuration);
                else
                    dtValutaDate = dtBookingDate;
            }

            /// <summary>
            /// The ZUGFeRD2 classes wrap dates in an Item element. A DueDateDateTime without Item
            /// leaves dtDueDate unassigned, the same as a missing one.
            /// </summary>
            public PaymentCondition(int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType oTradePaymentTerm)
            {
                this.lIndex = lIndex;
                if (oTradePaymentTerm.Description == null)
                {
                    sConditionDesc = string.Empty;
                }
                else
                {
                    ConditionDesc = new List<string>();
                    sConditionDesc = oTradePaymentTerm.Description.Value;
                    ConditionDesc.Add(sConditionDesc);
                }

                // Both levels are checked before dtGetDate is called on Item.
                if (oTradePaymentTerm.DueDateDateTime != null && oTradePaymentTerm.DueDateDateTime.Item != null)
                {
                    dtDueDate = oTradePaymentTerm.DueDateDateTime.Item.dtGetDate();
                }

                if (oTradePaymentTerm.PartialPaymentAmount != null)
                    cPaymentSum = oTradePaymentTerm.PartialPaymentAmount.Value;

                if (oTradePaymentTerm.ApplicableTradePaymentDiscountTerms != null)
                {
                    dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentDiscountTermsType applicableTradePaymentDiscountTerms = oTradePaymentTerm.ApplicableTradePaymentDiscountTerms;
                    if (applicableTradePaymentDiscountTerms.CalculationPercent != null)
                        cCashDiscountPercent = applicableTradePaymentDiscountTerms.CalculationPercent.Value;

                    // In ZUGFeRD2 the date sits inside Item, so both levels are checked.
                    if (applicableTradePaymentDiscountTerms.BasisDateTime != null && applicableTradePaymentDiscountTerms.BasisDateTime.Item != null)
                        dtBasisDate = applicableTradePaymentDiscountTerms.BasisDateTime.Item.dtGetDate();
                        

                    // The period is read as in the other formats. The day-count fallback and the
                    // week conversion below follow the same rules.
                    if (applicableTradePaymentDiscountTerms.BasisPeriodMeasure != null)
                        lCashDiscountDuration = DataTypeFunctions.glCInt(applicableTradePaymentDiscountTerms.BasisPeriodMeasure.Value);

                    if (lCashDiscountDuration == 0)
                    {
                        if (dtBookingDate > DateTime.MinValue)
                        {
                            if (dtBasisDate > DateTime.MinValue)
                            {
                                lCashDiscountDuration = (int)DataTypeFunctions.DateDiff("d", dtBasisDate, dtBookingDate);
                            }
                        }
                    }
                    else
                    {
                        if (applicableTradePaymentDiscountTerms.BasisPeriodMeasure != null)
                        {
                            switch (applicableTradePaymentDiscountTerms.BasisPeriodMeasure.unitCode)
                            {
                                // Same conversion as in the other formats: 2 WEE gives 14 days.
                                case "WEE":
                                    lCashDiscountDuration *= 7;
                                    break;
                            }
                        }
                    }
                }

                // The valuta date is chosen in the same order as in ZUGFeRD21 and ZUGFeRD211.
                if (dtBasisDate > DateTime.MinValue)
                    dtValutaDate = dtBasisDate;
                else if (dtDueDate > DateTime.MinValue)
                    dtValutaDate = dtDueDate.AddDays(-lCashDiscountDuration);
                else
                    dtValutaDate = dtBookingDate;
            }

            /// <summary>
            /// Here an empty Description list still creates an empty ConditionDesc and gives an
            /// empty sConditionDesc. Only a null Description leaves ConditionDesc uncreated.
            /// </summary>
            public PaymentCondition(int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType oTradePaymentTerm)
            {
                this.lIndex = lIndex;
                if (oTradePaymentTerm.Description == null)
                {
                    sConditionDesc = string.Empty;
                }
                else
                {
                    var text = new StringBuilder();
                    ConditionDesc = new List<string>();
                    foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TextType item in oTradePaymentTerm.Description)
                    {
                        text.Append(item.Value);
                        ConditionDesc.Add(item.Value);
                    }

                    // The entries are joined without a separator, while ConditionDesc keeps them
                    // one by one. For example, "2 %" and " 10 days" give the sConditionDesc "2 %
                    // 10 days".
                    sConditionDesc = text.ToString();
                }

                // Format 1 reads the due date, the percent, the basis date and the period without
                // null checks. These elements must be present in the source.
                dtDueDate = oTradePaymentTerm.DueDateDateTime.Item.dtGetDate();
                // Format 1 can carry several partial amounts. Only the first is used.
                if (oTradePaymentTerm.PartialPaymentAmount.Count > 0)
                {
                    cPaymentSum = oTradePaymentTerm.PartialPaymentAmount[0].Value;
                }

                // The discount list is checked for null and for being empty before index 0 is
                // read. Without discount terms, percent, basis date and period are not assigned.
                if (oTradePaymentTerm.ApplicableTradePaymentDiscountTerms != null && oTradePaymentTerm.ApplicableTradePaymentDiscountTerms.Count > 0)
                {
                    // Only the first discount term of format 1 is used.
                    dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentDiscountTermsType tradePaymentDiscountTermsType = oTradePaymentTerm.ApplicableTradePaymentDiscountTerms[0];
                    cCashDiscountPercent = tradePaymentDiscountTermsType.CalculationPercent.Value;
                    dtBasisDate = tradePaymentDiscountTermsType.BasisDateTime.Item.dtGetDate();
                    lCashDiscountDuration = DataTypeFunctions.glCInt(tradePaymentDiscountTermsType.BasisPeriodMeasure.Value);
                    if (lCashDiscountDuration == 0)
                    {
                        if (dtBookingDate > DateTime.MinValue)
                        {
                            if (dtBasisDate > DateTime.MinValue)
                            {
                                lCashDiscountDuration = (int)DataTypeFunctions.DateDiff("d", dtBasisDate, dtBookingDate);
                            }
                        }
                    }
                    else
                    {
                        // The unit is read directly, because BasisPeriodMeasure was already
                        // dereferenced when the period was read.
                        switch (tradePaymentDiscountTermsType.BasisPeriodMeasure.unitCode)
                        {
                            case "WEE":
                                lCashDiscountDuration *= 7;
                                break;
                        }
                    }
                }

                // Same three-step choice of the valuta date as in the other formats, written as
                // nested branches.
                if (dtBasisDate > DateTime.MinValue)
                {
                    dtValutaDate = dtBasisDate;
                }
                else
                {
                    if (dtDueDate > DateTime.MinValue)
                    {
                        dtValutaDate = dtDueDate.AddDays(-lCashDiscountDuration);
                    }
                    else
                    {
                        dtValutaDate = dtBookingDate;
                    }
                }
            }

            /// <summary>
            /// The five-argument overloads exist only for ZUGFeRD1 and ZUGFeRD2, and they call
            /// gbSetPaymentCondition without a payment code.
            /// </summary>
            public PaymentCondition(ClientInfo oClientInfo, int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType oTradePaymentTerm, int lDefaultPaymentCondition)
                : this(lIndex, dtBookingDate, oTradePaymentTerm)
            {
                // This runs after the chained constructor, so index, description, dates, amount,
                // percent and period are already set when the condition is matched.
                gbSetPaymentCondition(oClientInfo, lDefaultPaymentCondition);
            }

            public PaymentCondition(ClientInfo oClientInfo, int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType oTradePaymentTerm, int lDefaultPaymentCondition)
                : this(lIndex, dtBookingDate, oTradePaymentTerm)
            {
                gbSetPaymentCondition(oClientInfo, lDefaultPaymentCondition);
            }

            /// <summary>
            /// The six-argument overloads are the ones PaymentConditions uses. They also pass
            /// sPaymentCode on to the matching.
            /// </summary>
            public PaymentCondition(ClientInfo oClientInfo, int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePaymentTermsType oTradePaymentTerm, int lDefaultPaymentCondition, string sPaymentCode)
                : this(lIndex, dtBookingDate, oTradePaymentTerm)
            {
                gbSetPaymentCondition(oClientInfo, lDefaultPaymentCondition, sPaymentCode);
            }

            /// <summary>
            /// Same chaining for ZUGFeRD2 terms: parse first, then match with the payment code.
            /// </summary>
            public PaymentCondition(ClientInfo oClientInfo, int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradePaymentTermsType oTradePaymentTerm, int lDefaultPaymentCondition, string sPaymentCode)
                : this(lIndex, dtBookingDate, oTradePaymentTerm)
            {
                gbSetPaymentCondition(oClientInfo, lDefaultPaymentCondition, sPaymentCode);
            }
            /// <summary>
            /// Same chaining for ZUGFeRD21 terms. ZUGFeRD21 has no five-argument overload.
            /// </summary>
            public PaymentCondition(ClientInfo oClientInfo, int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradePaymentTermsType oTradePaymentTerm, int lDefaultPaymentCondition, string sPaymentCode)
                : this(lIndex, dtBookingDate, oTradePaymentTerm)
            {
                gbSetPaymentCondition(oClientInfo, lDefaultPaymentCondition, sPaymentCode);
            }

            /// <summary>
            /// Same chaining for ZUGFeRD211 terms. ZUGFeRD211 has no five-argument overload.
            /// </summary>
            public PaymentCondition(ClientInfo oClientInfo, int lIndex, DateTime dtBookingDate, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradePaymentTermsType oTradePaymentTerm, int lDefaultPaymentCondition, string sPaymentCode)
                : this(lIndex, dtBookingDate, oTradePaymentTerm)
            {
                gbSetPaymentCondition(oClientInfo, lDefaultPaymentCondition, sPaymentCode);
            }

        }

        /// <summary>
        /// Returns the first key that matches any of the listed rates, or -1.
        /// </summary>
        internal static int lGetTaxKey(ClientInfo oClientInfo, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType> oTradeTax)
        {
            // Entries are tried in list order, and the first rate that yields a key wins. For
            // example, with rates 19 and 7, the 7 is never looked up when 19 already gives a key.
            // An empty list returns -1 without any lookup.
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType item in oTradeTax)
            {
                decimal value = item.ApplicablePercent.Value;
                // Each single rate goes to the overload that takes a string and a rate, here with
                // string.Empty.
                int num = lGetTaxKey(oClientInfo, string.Empty, value);
                // Only results above -1 count, so a key of 0 returned by that overload counts as a
                // hit and ends the loop.
                if (num > -1)
                {
                    return num;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns true when the rate of the key matches any of the listed rates, and also when
        /// there is neither a key nor any entries. A key of 0 or below compares as rate 0.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeTaxType[] oTradeTax, int lTaxKey)
        {
            decimal value = default(decimal);
            // Key 0 with an empty array is the only case that passes without comparing. A positive
            // key with an empty array ends false, because the loop has nothing to compare against.
            if (lTaxKey == 0 && oTradeTax.Length == 0)
            {
                return true;
            }

            if (lTaxKey > 0)
            {
                // Negative keys skip the lookup and compare as rate 0, the same as key 0.
                value = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeTaxType[] arr = oTradeTax;
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeTaxType tradeTaxType in arr)
            {
                // For example, a key with rate 19 and entries 7 and 19 returns true at the second
                // entry. Key 0 with an entry of 0 returns true, and key 0 with an entry of 7
                // returns false.
                if (value == tradeTaxType.RateApplicablePercent.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same rule as the ZUGFeRD2 array overload, applied to ZUGFeRD21 tax entries.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeTaxType[] oTradeTax, int lTaxKey)
        {
            decimal value = default(decimal);
            if (lTaxKey == 0 && oTradeTax.Length == 0)
            {
                return true;
            }

            if (lTaxKey > 0)
            {
                value = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeTaxType[] arr = oTradeTax;
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeTaxType tradeTaxType in arr)
            {
                if (value == tradeTaxType.RateApplicablePercent.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same rule as the ZUGFeRD2 array overload, applied to ZUGFeRD211 tax entries.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeTaxType[] oTradeTax, int lTaxKey)
        {
            decimal value = default(decimal);
            if (lTaxKey == 0 && oTradeTax.Length == 0)
            {
                return true;
            }

            if (lTaxKey > 0)
            {
                value = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeTaxType[] arr = oTradeTax;
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeTaxType tradeTaxType in arr)
            {
                if (value == tradeTaxType.RateApplicablePercent.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Key 0 is always accepted. A null tax or a missing rate compares as 0.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeTaxType oTradeTax, int lTaxKey)
        {
            decimal num = default(decimal);
            if (lTaxKey == 0)
            {
                return true;
            }

            // Only negative keys reach this point without a lookup. They compare as rate 0, so
            // they pass with a null tax or a tax without a rate.
            if (lTaxKey > 0)
            {
                num = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            decimal num2 = default(decimal);
            if (oTradeTax != null && oTradeTax.RateApplicablePercent != null)
            {
                num2 = oTradeTax.RateApplicablePercent.Value;
            }

            // For example, a key with rate 7 and a tax of 7 passes. The same key with a null tax
            // compares 7 against 0 and fails.
            if (num == num2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rule as the ZUGFeRD21 single-tax overload, applied to a ZUGFeRD211 tax.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeTaxType oTradeTax, int lTaxKey)
        {
            decimal num = default(decimal);
            if (lTaxKey == 0)
            {
                return true;
            }

            if (lTaxKey > 0)
            {
                num = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            decimal num2 = default(decimal);
            if (oTradeTax != null && oTradeTax.RateApplicablePercent != null)
            {
                num2 = oTradeTax.RateApplicablePercent.Value;
            }

            if (num == num2)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Here key 0 is accepted only when no tax is given at all.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeTaxType oTradeTax, int lTaxKey)
        {
            // Key 0 with a tax that is present can still pass further down. If that tax has rate 0
            // or no rate, both sides compare as 0. Key 0 with a tax of 7 fails.
            if (lTaxKey == 0 && oTradeTax == null)
            {
                return true;
            }

            decimal num = default(decimal);
            if (lTaxKey > 0)
            {
                num = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            decimal num2 = default(decimal);
            if (oTradeTax != null && oTradeTax.RateApplicablePercent != null)
            {
                num2 = oTradeTax.RateApplicablePercent.Value;
            }

            return num == num2;
        }

        /// <summary>
        /// Same rule as the array overloads, on a List whose entries are compared through
        /// ApplicablePercent instead of RateApplicablePercent.
        /// </summary>
        internal static bool bValidatePositionTax(ClientInfo oClientInfo, List<dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType> oTradeTax, int lTaxKey)
        {
            decimal value = default(decimal);
            if (lTaxKey == 0 && oTradeTax.Count == 0)
            {
                return true;
            }

            if (lTaxKey > 0)
            {
                value = Tax.gcGetTaxRate2(oClientInfo, lTaxKey);
            }

            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeTaxType item in oTradeTax)
            {
                if (value == item.ApplicablePercent.Value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For order types above 3, delivery note numbers are matched first against type 3 orders
        /// of the supplier. After that, the agreement references are matched against any order of
        /// the supplier. The first hit wins, and 0 means nothing was found.
        /// </summary>
        internal static int lGetReferenceOrderID(ClientInfo oClientinfo, int lOrderType, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.SupplyChainTradeTransactionType oSupplyChainTradeTransaction, int lID)
        {
            // Table and key column are fixed. Each clause is built from the supplier ID lID and
            // the quoted document number.
            string sShortcut = "OrderID";
            string text = "tdPurchaseOrders";
            // With lOrderType 3 or below, the delivery-note search is skipped and only the
            // agreement references are tried.
            if (lOrderType > 3)
            {
                // Format 1 expects ApplicableSupplyChainTradeDelivery and its
                // DeliveryNoteReferencedDocument to be present, because neither is checked for
                // null.
                List<string> list = oSupplyChainTradeTransaction.ApplicableSupplyChainTradeDelivery.DeliveryNoteReferencedDocument.GetReferencedDocumentNumbers();
                string text2 = "OrderType=3 AND SupplierID=" + lID;
                foreach (string item in list)
                {
                    // Blank numbers are skipped, so they never produce a query that would match
                    // orders with an empty ReferenceOrderNumber.
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        // gsClauseAnd joins the fixed clause and the number test. The first order
                        // ID above 0 ends the whole search.
                        int lValue = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text2.gsClauseAnd("ReferenceOrderNumber=" + item.gs2Sql()), 0, (wfEnumDataSources)2);
                        if (lValue > 0)
                            return lValue;
                    }
                }
            }

            string text3 = "SupplierID=" + lID;
            // Format 1 can carry several agreements, and each one's referenced numbers are tried
            // in order. This second pass filters only by supplier, not by order type.
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.SupplyChainTradeAgreementType item2 in oSupplyChainTradeTransaction.ApplicableSupplyChainTradeAgreement)
            {
                List<string> list2 = item2.GetReferencedDocumentNumbers();
                foreach (string item3 in list2)
                {
                    if (!string.IsNullOrWhiteSpace(item3))
                    {
                        int lValue2 = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text3.gsClauseAnd("ReferenceOrderNumber=" + item3.gs2Sql()), 0, (wfEnumDataSources)2);
                        if (lValue2 > 0)
                            return lValue2;
                    }
                }
            }

            // 0 also results when every number is blank or the document lists none.
            return 0;
        }

        internal static int lGetReferenceOrderID(ClientInfo oClientinfo, int lOrderType, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.SupplyChainTradeTransactionType oSupplyChainTradeTransaction, int lID)
        {
            string sShortcut = "OrderID";
            string text = "tdPurchaseOrders";
            if (lOrderType > 3)
            {
                string text2 = "OrderType=3 AND SupplierID=" + lID;
                // The newer formats check DeliveryNoteReferencedDocument for null. Without it they
                // go straight on to the agreement search.
                if (oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument != null)
                {
                    List<string> list = oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.GetReferencedDocumentNumbers();

                    foreach (string item in list)
                    {
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            int lValue = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text2.gsClauseAnd("ReferenceOrderNumber=" + item.gs2Sql()), 0, (wfEnumDataSources)2);
                            if (lValue > 0)
                                return lValue;
                        }
                    }
                }
            }

            string text3 = "SupplierID=" + lID;
            // The agreement is a single element in ZUGFeRD2, so one list of numbers is tried. The
            // agreement itself is not checked for null.
            List<string> list2 = oSupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.GetReferencedDocumentNumbers();
            foreach (string item2 in list2)
            {
                if (!string.IsNullOrWhiteSpace(item2))
                {
                    int lValue2 = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text3.gsClauseAnd("ReferenceOrderNumber=" + item2.gs2Sql()), 0, (wfEnumDataSources)2);
                    if (lValue2 > 0)
                        return lValue2;
                }
            }

            return 0;
        }

        /// <summary>
        /// Same search as the ZUGFeRD2 overload, applied to the ZUGFeRD21 transaction classes.
        /// </summary>
        internal static int lGetReferenceOrderID(ClientInfo oClientinfo, int lOrderType, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.SupplyChainTradeTransactionType oSupplyChainTradeTransaction, int lID)
        {
            string sShortcut = "OrderID";
            string text = "tdPurchaseOrders";
            if (lOrderType > 3)
            {
                string text2 = "OrderType=3 AND SupplierID=" + lID;
                if (oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument != null)
                {
                    List<string> list = oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.GetReferencedDocumentNumbers();

                    foreach (string item in list)
                    {
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            int lValue = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text2.gsClauseAnd("ReferenceOrderNumber=" + item.gs2Sql()), 0, (wfEnumDataSources)2);
                            if (lValue > 0)
                                return lValue;
                        }
                    }
                }
            }

            string text3 = "SupplierID=" + lID;
            List<string> list2 = oSupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.GetReferencedDocumentNumbers();
            foreach (string item2 in list2)
            {
                if (!string.IsNullOrWhiteSpace(item2))
                {
                    int lValue2 = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text3.gsClauseAnd("ReferenceOrderNumber=" + item2.gs2Sql()), 0, (wfEnumDataSources)2);
                    if (lValue2 > 0)
                        return lValue2;
                }
            }

            return 0;
        }

        /// <summary>
        /// Same search as the ZUGFeRD2 overload, applied to the ZUGFeRD211 transaction classes.
        /// </summary>
        internal static int lGetReferenceOrderID(ClientInfo oClientinfo, int lOrderType, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.SupplyChainTradeTransactionType oSupplyChainTradeTransaction, int lID)
        {
            string sShortcut = "OrderID";
            string text = "tdPurchaseOrders";
            if (lOrderType > 3)
            {
                string text2 = "OrderType=3 AND SupplierID=" + lID;
                if (oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument != null)
                {
                    List<string> list = oSupplyChainTradeTransaction.ApplicableHeaderTradeDelivery.DeliveryNoteReferencedDocument.GetReferencedDocumentNumbers();

                    foreach (string item in list)
                    {
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            int lValue = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text2.gsClauseAnd("ReferenceOrderNumber=" + item.gs2Sql()), 0, (wfEnumDataSources)2);
                            if (lValue > 0)
                                return lValue;
                        }
                    }
                }
            }

            string text3 = "SupplierID=" + lID;
            List<string> list2 = oSupplyChainTradeTransaction.ApplicableHeaderTradeAgreement.GetReferencedDocumentNumbers();
            foreach (string item2 in list2)
            {
                if (!string.IsNullOrWhiteSpace(item2))
                {
                    int lValue2 = DataMethods.glGetDBValue(oClientinfo, sShortcut, text, text3.gsClauseAnd("ReferenceOrderNumber=" + item2.gs2Sql()), 0, (wfEnumDataSources)2);
                    if (lValue2 > 0)
                        return lValue2;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the product ID and sets lPosType. lPosType is 4 when there is no product data at
        /// all, 1 when a product was found, and 2 when data was present but nothing matched. For
        /// purchases, a match through a supplier variant also fills lVariantID.
        /// </summary>
        internal static int lGetProductId(ClientInfo oClientinfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD211.TradeProductType oSpecifiedTradeProduct, ZUGFeRDEnums.wfOrderType wfOrderType, int lID, ref int lPosType, ref int lVariantID)
        {
            // A product element that is missing altogether means the line has no product data, so
            // nothing is looked up.
            if (oSpecifiedTradeProduct == null)
            {
                lPosType = 4;
                return 0;
            }
            // This presence test uses IsNullOrEmpty, while the lookups below use
            // IsNullOrWhiteSpace. Identifiers made only of spaces therefore pass here, find
            // nothing, and end with lPosType 2 instead of 4.
            if ((oSpecifiedTradeProduct.GlobalID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.GlobalID.Value)) && (oSpecifiedTradeProduct.SellerAssignedID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.SellerAssignedID.Value)) && (oSpecifiedTradeProduct.BuyerAssignedID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.BuyerAssignedID.Value)) && (oSpecifiedTradeProduct.Name == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.Name.Value)))
            {
                lPosType = 4;
                return 0;
            }
            int num = 0;
            // lPosType is set to 1 before any lookup. Every early return with a product keeps that
            // value, and only the final fall-through changes it to 2.
            lPosType = 1;
            // An EAN match is tried first, in both directions. It is used only when the scheme is
            // empty or "0160".
            if (oSpecifiedTradeProduct.GlobalID != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.GlobalID.Value) && (oSpecifiedTradeProduct.GlobalID.schemeID.bIsNullOrEmpty() || oSpecifiedTradeProduct.GlobalID.schemeID == "0160"))
            {
                // A GlobalID with any other scheme skips this step. Whether matched or not,
                // GlobalID is not used again in the later steps.
                num = ProductMain.glGetProductIdFromEANNumber(oClientinfo, oSpecifiedTradeProduct.GlobalID.Value);
                if (num > 0)
                {
                    return num;
                }
            }
            // Sales documents are matched through the own product number and customer references.
            // Other documents are matched through the supplier's purchase number and name, and
            // then through BuyerAssignedID as the own product number.
            switch (wfOrderType)
            {
                // For sales, lID is the customer. The branch reads SellerAssignedID,
                // BuyerAssignedID and Name without null checks, so a sales document must carry all
                // three elements.
                case ZUGFeRDEnums.wfOrderType.Sales:
                    {
                        string value3 = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value3))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value3.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        string value4 = oSpecifiedTradeProduct.BuyerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value4))
                        {
                            // BuyerAssignedID is matched as the customer's own reference number in
                            // tdProductCustomers, restricted to CustomerID lID.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", value4.gs2Sql() + "=ReferenceNumber AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
                        {
                            // The name may equal either the customer's ReferenceNumber or the
                            // Name1 of that customer reference.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (ReferenceNumber,Name1) AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        break;
                    }
                default:
                    {
                        // For purchases, lID is the supplier. For example, a SellerAssignedID that
                        // is not in tdProductSuppliers but is a variant purchase number of this
                        // supplier returns that product with lPosType 1 and lVariantID filled.
                        string value = null;
                        if (oSpecifiedTradeProduct.SellerAssignedID != null)
                        {
                            value = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        }

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // First try: the seller's number as ProductPurchaseNumber in
                            // tdProductSuppliers for this supplier.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                            // Second try: the same number in the supplier variants. This is the
                            // only path that writes lVariantID.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSupplierVariants", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                // The VariantID is read by product and supplier, not by the
                                // purchase number that matched.
                                lVariantID = DataMethods.glGetDBValue(oClientinfo, "VariantID", "tdProductSupplierVariants", "ProductID=" + num + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                                return num;
                            }
                            // Third try: the seller's number as the own ProductNumber, with no
                            // supplier filter.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (oSpecifiedTradeProduct.Name != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
                        {
                            // The name is compared with both the purchase number and the purchase
                            // name of this supplier's product entries.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (ProductPurchaseNumber,ProductPurchaseName1) AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (oSpecifiedTradeProduct.BuyerAssignedID != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.BuyerAssignedID.Value))
                        {
                            // BuyerAssignedID is treated as the buyer's own number, so it is
                            // looked up as ProductNumber in tdProducts.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + oSpecifiedTradeProduct.BuyerAssignedID.Value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }

                        break;
                    }
            }

            // The last resort is a Name match against Matchcode or Name1, for every order type.
            if (oSpecifiedTradeProduct.Name != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
            {
                // This last try does not use lID, so any product whose Matchcode or Name1 equals
                // the name is accepted.
                num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (Matchcode,Name1)", 0, (wfEnumDataSources)2);
                if (num > 0)
                {
                    return num;
                }
            }
            // Data was present but no lookup hit. lVariantID keeps the value the caller passed.
            lPosType = 2;
            return 0;
        }
                
        /// <summary>
        /// Same search order as the ZUGFeRD211 overload, applied to the ZUGFeRD21 product class.
        /// </summary>
        internal static int lGetProductId(ClientInfo oClientinfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD21.TradeProductType oSpecifiedTradeProduct, ZUGFeRDEnums.wfOrderType wfOrderType, int lID, ref int lPosType, ref int lVariantID)
        {
            if (oSpecifiedTradeProduct == null)
            {
                lPosType = 4;
                return 0;
            }
            // A product element whose four identifiers are all missing or empty is treated like a
            // missing product and gets lPosType 4.
            if ((oSpecifiedTradeProduct.GlobalID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.GlobalID.Value)) && (oSpecifiedTradeProduct.SellerAssignedID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.SellerAssignedID.Value)) && (oSpecifiedTradeProduct.BuyerAssignedID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.BuyerAssignedID.Value)) && (oSpecifiedTradeProduct.Name == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.Name.Value)))
            {
                lPosType = 4;
                return 0;
            }
            int num = 0;
            lPosType = 1;
            // A GlobalID that does not resolve by EAN is not tried again in any later step.
            if (oSpecifiedTradeProduct.GlobalID != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.GlobalID.Value) && (oSpecifiedTradeProduct.GlobalID.schemeID.bIsNullOrEmpty() || oSpecifiedTradeProduct.GlobalID.schemeID == "0160"))
            {
                num = ProductMain.glGetProductIdFromEANNumber(oClientinfo, oSpecifiedTradeProduct.GlobalID.Value);
                if (num > 0)
                {
                    return num;
                }
            }
            switch (wfOrderType)
            {
                case ZUGFeRDEnums.wfOrderType.Sales:
                    {
                        // For example, on a sales document, a SellerAssignedID that is no
                        // ProductNumber followed by a BuyerAssignedID equal to the customer's
                        // ReferenceNumber returns the ProductID of that customer reference.
                        string value3 = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value3))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value3.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        string value4 = oSpecifiedTradeProduct.BuyerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value4))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", value4.gs2Sql() + "=ReferenceNumber AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (ReferenceNumber,Name1) AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        break;
                    }
                default:
                    {
                        string value = null;
                        if (oSpecifiedTradeProduct.SellerAssignedID != null)
                        {
                            value = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        }

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                            // A variant hit sets lVariantID in addition to returning the product,
                            // just as in the ZUGFeRD211 overload.
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSupplierVariants", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                lVariantID = DataMethods.glGetDBValue(oClientinfo, "VariantID", "tdProductSupplierVariants", "ProductID=" + num + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                                return num;
                            }
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (oSpecifiedTradeProduct.Name != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (ProductPurchaseNumber,ProductPurchaseName1) AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (oSpecifiedTradeProduct.BuyerAssignedID != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.BuyerAssignedID.Value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + oSpecifiedTradeProduct.BuyerAssignedID.Value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }

                        break;
                    }
            }

            if (oSpecifiedTradeProduct.Name != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
            {
                // As in the other formats, this catch-all runs for sales and purchase documents
                // alike.
                num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (Matchcode,Name1)", 0, (wfEnumDataSources)2);
                if (num > 0)
                {
                    return num;
                }
            }
            // Reached only when some identifier was present and none matched.
            lPosType = 2;
            return 0;
        }

        /// <summary>
        /// Same search order as the ZUGFeRD211 overload, applied to the ZUGFeRD2 product class.
        /// </summary>
        internal static int lGetProductId(ClientInfo oClientinfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD2.TradeProductType oSpecifiedTradeProduct, ZUGFeRDEnums.wfOrderType wfOrderType, int lID, ref int lPosType, ref int lVariantID)
        {
            if (oSpecifiedTradeProduct == null)
            {
                lPosType = 4;
                return 0;
            }
            if ((oSpecifiedTradeProduct.GlobalID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.GlobalID.Value)) && (oSpecifiedTradeProduct.SellerAssignedID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.SellerAssignedID.Value)) && (oSpecifiedTradeProduct.BuyerAssignedID == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.BuyerAssignedID.Value)) && (oSpecifiedTradeProduct.Name == null || string.IsNullOrEmpty(oSpecifiedTradeProduct.Name.Value)))
            {
                lPosType = 4;
                return 0;
            }
            int num = 0;
            lPosType = 1;
            if (oSpecifiedTradeProduct.GlobalID != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.GlobalID.Value) && (oSpecifiedTradeProduct.GlobalID.schemeID.bIsNullOrEmpty() || oSpecifiedTradeProduct.GlobalID.schemeID == "0160"))
            {
                // The EAN lookup is tried only for an empty scheme or scheme "0160". Any other
                // scheme goes directly to the order-type lookups.
                num = ProductMain.glGetProductIdFromEANNumber(oClientinfo, oSpecifiedTradeProduct.GlobalID.Value);
                if (num > 0)
                {
                    return num;
                }
            }
            switch (wfOrderType)
            {
                case ZUGFeRDEnums.wfOrderType.Sales:
                    {
                        string value3 = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value3))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value3.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        string value4 = oSpecifiedTradeProduct.BuyerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value4))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", value4.gs2Sql() + "=ReferenceNumber AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (ReferenceNumber,Name1) AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        break;
                    }
                default:
                    {
                        string value = null;
                        if (oSpecifiedTradeProduct.SellerAssignedID != null)
                        {
                            value = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        }

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSupplierVariants", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                // lVariantID is written only on this path. All other returns leave
                                // it as the caller passed it.
                                lVariantID = DataMethods.glGetDBValue(oClientinfo, "VariantID", "tdProductSupplierVariants", "ProductID=" + num + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                                return num;
                            }
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (oSpecifiedTradeProduct.Name != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (ProductPurchaseNumber,ProductPurchaseName1) AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        if (oSpecifiedTradeProduct.BuyerAssignedID != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.BuyerAssignedID.Value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + oSpecifiedTradeProduct.BuyerAssignedID.Value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }

                        break;
                    }
            }

            if (oSpecifiedTradeProduct.Name != null && !string.IsNullOrWhiteSpace(oSpecifiedTradeProduct.Name.Value))
            {
                num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", oSpecifiedTradeProduct.Name.Value.gs2Sql() + " IN (Matchcode,Name1)", 0, (wfEnumDataSources)2);
                if (num > 0)
                {
                    return num;
                }
            }
            // The fall-through again marks a line that carried data but has no product.
            lPosType = 2;
            return 0;
        }

        internal static int lGetProductId(ClientInfo oClientinfo, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeProductType oSpecifiedTradeProduct, ZUGFeRDEnums.wfOrderType wfOrderType, int lID, ref int lPosType, ref int lVariantID)
        {
            // In format 1 every GlobalID and every Name entry is tried in the order of the list.
            if (oSpecifiedTradeProduct.GlobalID.Count == 0 && string.IsNullOrEmpty(oSpecifiedTradeProduct.SellerAssignedID.Value) && string.IsNullOrEmpty(oSpecifiedTradeProduct.BuyerAssignedID.Value) && oSpecifiedTradeProduct.Name.Count == 0)
            {
                lPosType = 4;
                return 0;
            }
            int num = 0;
            lPosType = 1;
            // Every GlobalID with a suitable scheme is tried, so a second EAN can still hit after
            // the first one failed.
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.IDType globalID in oSpecifiedTradeProduct.GlobalID)
            {
                if (!string.IsNullOrWhiteSpace(globalID.Value) && (globalID.schemeID.bIsNullOrEmpty() || globalID.schemeID == "0160"))
                {
                    num = ProductMain.glGetProductIdFromEANNumber(oClientinfo, globalID.Value);
                    if (num > 0)
                    {
                        return num;
                    }
                }
            }

            switch (wfOrderType)
            {
                case ZUGFeRDEnums.wfOrderType.Sales:
                    {
                        string value2 = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value2))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value2.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        string value3 = oSpecifiedTradeProduct.BuyerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value3))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", value3.gs2Sql() + "=ReferenceNumber AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        // For sales, every Name entry is tried against the customer references
                        // before the general tdProducts search at the end.
                        foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TextType item in oSpecifiedTradeProduct.Name)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Value))
                            {
                                num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductCustomers", item.Value.gs2Sql() + " IN (ReferenceNumber,Name1) AND CustomerID=" + lID, 0, (wfEnumDataSources)2);
                                if (num > 0)
                                {
                                    return num;
                                }
                            }
                        }
                        break;
                    }
                default:
                    {
                        // SellerAssignedID is read without a null check here, so purchase
                        // documents in format 1 must carry it.
                        string value = oSpecifiedTradeProduct.SellerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSupplierVariants", "ProductPurchaseNumber=" + value.gs2Sql() + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                // As in the newer formats, the variant is read by product and
                                // supplier.
                                lVariantID = DataMethods.glGetDBValue(oClientinfo, "VariantID", "tdProductSupplierVariants", "ProductID=" + num + "AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                                return num;
                            }
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        // Every Name entry is compared with the supplier's purchase number and
                        // purchase name, in list order.
                        foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TextType item2 in oSpecifiedTradeProduct.Name)
                        {
                            if (!string.IsNullOrWhiteSpace(item2.Value))
                            {
                                num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProductSuppliers", item2.Value.gs2Sql() + " IN (ProductPurchaseNumber,ProductPurchaseName1) AND SupplierID=" + lID, 0, (wfEnumDataSources)2);
                                if (num > 0)
                                {
                                    return num;
                                }
                            }
                        }
                        // The local variable is reused for BuyerAssignedID, which is looked up as
                        // the own ProductNumber.
                        value = oSpecifiedTradeProduct.BuyerAssignedID.Value;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", "ProductNumber=" + value.gs2Sql(), 0, (wfEnumDataSources)2);
                            if (num > 0)
                            {
                                return num;
                            }
                        }
                        break;
                    }
            }
            // Each Name entry gets the Matchcode and Name1 search in list order, and the first hit
            // wins.
            foreach (dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TextType item3 in oSpecifiedTradeProduct.Name)
            {
                if (!string.IsNullOrWhiteSpace(item3.Value))
                {
                    num = DataMethods.glGetDBValue(oClientinfo, "ProductID", "tdProducts", item3.Value.gs2Sql() + " IN (Matchcode,Name1)", 0, (wfEnumDataSources)2);
                    if (num > 0)
                    {
                        return num;
                    }
                }
            }
            // Only reached when no GlobalID, number or name entry led to a product.
            lPosType = 2;
            return 0;
        }

        /// <summary>
        /// A handler of the GetTradePartyId event can claim the lookup by setting TradePartyId. The
        /// document is only asked when that value stays 0. Errors from the document are logged and
        /// give 0.
        /// </summary>
        public static int lGetSupplierId(ClientInfo oClientinfo, IDocument oDocument)
        {
            int num = 0;
            // A DynamicObject carries the order type, the document and the ID slot to the event
            // handlers, under the names OrderType, Document and TradePartyId.
            DynamicObject val = new DynamicObject();
            // OrderType is passed here as the plain number 1, while lGetCustomerId passes
            // ZUGFeRDEnums.wfOrderType.Sales.
            val.set_Prop("OrderType", 1);
            val.set_Prop("Document", oDocument);
            val.set_Prop("TradePartyId", num);
            SysEvents.gbRaiseAfterEventObject(oClientinfo, "Zugferd", "GetTradePartyId", "", val);
            if (val.get_lProp("TradePartyId", 0) == 0)
            {
                try
                {
                    // The IDocument implementation of each schema does its own supplier lookup. An
                    // exception there is caught, and num stays 0.
                    num = oDocument.lGetSupplierId(oClientinfo);
                }
                catch (Exception arg)
                {
                    // The log entry holds the prefix ZUGFeRDImport followed by the exception text,
                    // and the method goes on to return num.
                    oClientinfo.LogSysEvent("ZUGFeRDImport: " + arg);
                }
            }

            return num;
        }

        /// <summary>
        /// Overwrites name, city, streets and postcode of the address, and clears the map
        /// coordinates so they can be determined again. Returns true only when exactly one row was
        /// changed.
        /// </summary>
        public static bool gbUpdateAddress(ClientInfo oClientInfo, int lAddressID, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePartyType oTradeParty)
        {
            // The row is written unconditionally. glCheckAddress compares the same five fields, so
            // a caller can use it to tell whether the stored address already matches.
            string tableName = "tdAddresses";
            string whereClause = "AddressID=" + lAddressID;
            dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeAddressType postalTradeAddress = oTradeParty.PostalTradeAddress;
            // Only the first postcode of the format 1 address is written.
            string text = postalTradeAddress.GetFirstPostcodeCode();
            // ChangeDate and ChangeUser go into the same SET list, so the row records the time of
            // the update and the current user.
            StringBuilder stringBuilder = new StringBuilder("ChangeDate=" + DateTime.Now.gsDateTime2Sql());
            stringBuilder.Append(",MapLat=NULL,MapLng=NULL,ChangeUser=");
            stringBuilder.Append(oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
            stringBuilder.Append(",Name1=");
            // Name, city and both street lines are read without null checks, so the trade party
            // must carry all of them. Each is quoted with the argument 50, the postcode with 20.
            stringBuilder.Append(oTradeParty.Name.Value.gs2Sql(50));
            stringBuilder.Append(",City=");
            stringBuilder.Append(postalTradeAddress.CityName.Value.gs2Sql(50));
            stringBuilder.Append(",Street=");
            stringBuilder.Append(postalTradeAddress.LineOne.Value.gs2Sql(50));
            stringBuilder.Append(",Street2=");
            stringBuilder.Append(postalTradeAddress.LineTwo.Value.gs2Sql(50));
            stringBuilder.Append(",PostalCode=");
            stringBuilder.Append(text.gs2Sql(20));
            // The SET list and the AddressID clause are passed as raw text to glDBUpdate.
            return DataMethods2.glDBUpdate(oClientInfo, tableName, stringBuilder.ToString(), whereClause) == 1;
        }

        /// <summary>
        /// The clause starts with the AddressID, so the result is either lAddressId, when the
        /// stored row holds exactly these five values, or 0 when any value differs or the row does
        /// not exist.
        /// </summary>
        public static int glCheckAddress(ClientInfo oClientInfo, int lAddressId, dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradePartyType oTradeParty)
        {
            string tableName = "tdAddresses";
            string whereClause = "AddressID=" + lAddressId;
            // An empty source value matches a stored NULL or empty string. For example, a party
            // without LineTwo accepts Street2 as either NULL or ''.
            if (string.IsNullOrEmpty(oTradeParty.Name.Value))
                whereClause = whereClause.gsClauseAnd("(Name1 IS NULL OR Name1='')");
            else
                whereClause = whereClause.gsClauseAnd("Name1=" + oTradeParty.Name.Value.gs2Sql());
            dorrador.TalsaLor.Sales.OrderTools.ZUGFeRD1.TradeAddressType postalTradeAddress = oTradeParty.PostalTradeAddress;
            if (string.IsNullOrEmpty(postalTradeAddress.CityName.Value))
                whereClause = whereClause.gsClauseAnd("(City IS NULL OR City='')");
            else
                whereClause = whereClause.gsClauseAnd("City=" + postalTradeAddress.CityName.Value.gs2Sql());
            if (string.IsNullOrEmpty(postalTradeAddress.LineOne.Value))
                whereClause = whereClause.gsClauseAnd("(Street IS NULL OR Street='')");
            else
                whereClause = whereClause.gsClauseAnd("Street=" + postalTradeAddress.LineOne.Value.gs2Sql());
            if (string.IsNullOrEmpty(postalTradeAddress.LineTwo.Value))
                whereClause = whereClause.gsClauseAnd("(Street2 IS NULL OR Street2='')");
            else
                whereClause = whereClause.gsClauseAnd("Street2=" + postalTradeAddress.LineTwo.Value.gs2Sql());
            // Only the first postcode is compared, the same one gbUpdateAddress writes.
            string text = postalTradeAddress.GetFirstPostcodeCode();
            if (string.IsNullOrEmpty(text))
                whereClause = whereClause.gsClauseAnd("(PostalCode IS NULL OR PostalCode='')");
            else
                whereClause = whereClause.gsClauseAnd("PostalCode=" + text.gs2Sql());
            // 0 is the default glGetDBValue returns when no row matches.
            return DataMethods.glGetDBValue(oClientInfo, "AddressID", tableName, whereClause, 0, (wfEnumDataSources)2);
        }

        /// <summary>
        /// Follows the same pattern as lGetSupplierId: the event is raised first, then the document
        /// is asked for the customer.
        /// </summary>
        public static int lGetCustomerId(ClientInfo oClientinfo, IDocument oDocument)
        {
            int num = 0;
            DynamicObject val = new DynamicObject();
            // Here the order type passed to the event is the enum value
            // ZUGFeRDEnums.wfOrderType.Sales rather than a plain number.
            val.set_Prop("OrderType", ZUGFeRDEnums.wfOrderType.Sales);
            val.set_Prop("Document", oDocument);
            val.set_Prop("TradePartyId", num);
            SysEvents.gbRaiseAfterEventObject(oClientinfo, "Zugferd", "GetTradePartyId", "", val);
            if (val.get_lProp("TradePartyId", 0) == 0)
            {
                try
                {
                    // The customer lookup is left to the document's own lGetCustomerId, and a
                    // failure there is logged.
                    num = oDocument.lGetCustomerId(oClientinfo);
                }
                catch (Exception arg)
                {
                    // The same log prefix as for suppliers is used. num stays 0 after an
                    // exception.
                    oClientinfo.LogSysEvent("ZUGFeRDImport: " + arg);
                }
            }

            return num;
        }

    }
}
