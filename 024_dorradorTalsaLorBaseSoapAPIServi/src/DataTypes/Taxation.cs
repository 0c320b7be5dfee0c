/*
 * Tax rate entry that combines product and business-partner tax IDs, a tax group and key, a
 * decimal rate and a start date.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class Taxation : DataObject
    {
        public DateTime StartDate { get => mDt("StartDate"); set => mSet("StartDate", value); }
        /// <summary>
        /// TaxBusinessPartner here is an integer ID, not the TaxBusinessPartner class.
        /// </summary>
        public int TaxBusinessPartner { get => mL("TaxBusinessPartner"); set => mSet("TaxBusinessPartner", value); }
        public int TaxGroup { get => mL("TaxGroup"); set => mSet("TaxGroup", value); }
        public int TaxKey { get => mL("TaxKey"); set => mSet("TaxKey", value); }
        public int TaxProduct { get => mL("TaxProduct"); set => mSet("TaxProduct", value); }
        public decimal TaxRate { get => mC("TaxRate"); set => mSet("TaxRate", value); }
        public Taxation() { }
        /// <summary>
        /// Constructor order is product, business partner, group, key, rate, start date.
        /// </summary>
        public Taxation(int lTaxProduct, int lTaxBusinessPartner, int lTaxGroup, int lTaxKey, decimal cTaxRate, DateTime dtStartDate) { TaxProduct = lTaxProduct; TaxBusinessPartner = lTaxBusinessPartner; TaxGroup = lTaxGroup; TaxKey = lTaxKey; TaxRate = cTaxRate; StartDate = dtStartDate; }
    }
}
