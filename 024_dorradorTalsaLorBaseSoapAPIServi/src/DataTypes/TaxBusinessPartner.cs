/*
 * Business-partner tax entry with an ID, a description and a print text; the three-argument
 * constructor takes them in the order ID, description, print text.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class TaxBusinessPartner : DataObject
    {
        public string PrintText { get => mS("PrintText"); set => mSet("PrintText", value); }
        public string TaxDesc { get => mS("TaxDesc"); set => mSet("TaxDesc", value); }
        public int TaxID { get => mL("TaxID"); set => mSet("TaxID", value); }
        public TaxBusinessPartner() { }
        public TaxBusinessPartner(int lTaxID, string sTaxDesc, string sPrintText) { TaxID = lTaxID; TaxDesc = sTaxDesc; PrintText = sPrintText; }
    }
}
