/*
 * Sales opportunity record that links an address, customer, project, order, representative and
 * sales contact by integer IDs. Every value property is stored through inherited DataObject
 * helpers using its own name as key, and every one has a separate boolean Specified companion. The
 * flags are plain auto-properties, so assigning a value never touches its flag; a caller must set
 * both for each field it fills in.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class SalesOpportunity : DataObject
    {
        /// <summary>
        /// AccessFlag is an integer value, not a boolean; only its Specified companion is boolean.
        /// </summary>
        public int AccessFlag { get => mL("AccessFlag"); set => mSet("AccessFlag", value); }
        public bool AccessFlagSpecified { get; set; }
        public int AddressID { get => mL("AddressID"); set => mSet("AddressID", value); }
        public bool AddressIDSpecified { get; set; }
        /// <summary>
        /// CRMProjectID and ProjectID are two separate integer IDs, and each has its own flag.
        /// </summary>
        public int CRMProjectID { get => mL("CRMProjectID"); set => mSet("CRMProjectID", value); }
        public bool CRMProjectIDSpecified { get; set; }
        public bool Completed { get => mB("Completed"); set => mSet("Completed", value); }
        public bool CompletedSpecified { get; set; }
        /// <summary>
        /// CurrUnit is kept as a string, not as a numeric ID.
        /// </summary>
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public bool CurrUnitSpecified { get; set; }
        public int CustomerID { get => mL("CustomerID"); set => mSet("CustomerID", value); }
        public bool CustomerIDSpecified { get; set; }
        public int DivisionNr { get => mL("DivisionNr"); set => mSet("DivisionNr", value); }
        public bool DivisionNrSpecified { get; set; }
        public DateTime EntryDate { get => mDt("EntryDate"); set => mSet("EntryDate", value); }
        public bool EntryDateSpecified { get; set; }
        public string LossReason { get => mS("LossReason"); set => mSet("LossReason", value); }
        public bool LossReasonSpecified { get; set; }
        public string LossReasonText { get => mS("LossReasonText"); set => mSet("LossReasonText", value); }
        public bool LossReasonTextSpecified { get; set; }
        public DateTime OpportunityDate { get => mDt("OpportunityDate"); set => mSet("OpportunityDate", value); }
        public bool OpportunityDateSpecified { get; set; }
        /// <summary>
        /// OpportunityDesc and OpportunityDescText are two separate strings with separate flags.
        /// </summary>
        public string OpportunityDesc { get => mS("OpportunityDesc"); set => mSet("OpportunityDesc", value); }
        public bool OpportunityDescSpecified { get; set; }
        public string OpportunityDescText { get => mS("OpportunityDescText"); set => mSet("OpportunityDescText", value); }
        public bool OpportunityDescTextSpecified { get; set; }
        public int OpportunityID { get => mL("OpportunityID"); set => mSet("OpportunityID", value); }
        public bool OpportunityIDSpecified { get; set; }
        public int OpportunityRating { get => mL("OpportunityRating"); set => mSet("OpportunityRating", value); }
        public bool OpportunityRatingSpecified { get; set; }
        public int OrderID { get => mL("OrderID"); set => mSet("OrderID", value); }
        public bool OrderIDSpecified { get; set; }
        /// <summary>
        /// OrderSum and OrderSumInternal are decimals; their two Specified flags follow after both
        /// values instead of sitting beside each one.
        /// </summary>
        public decimal OrderSum { get => mC("OrderSum"); set => mSet("OrderSum", value); }
        public decimal OrderSumInternal { get => mC("OrderSumInternal"); set => mSet("OrderSumInternal", value); }
        public bool OrderSumInternalSpecified { get; set; }
        public bool OrderSumSpecified { get; set; }
        public int ProjectID { get => mL("ProjectID"); set => mSet("ProjectID", value); }
        public bool ProjectIDSpecified { get; set; }
        /// <summary>
        /// ReferenceAddressID is distinct from AddressID and has its own flag.
        /// </summary>
        public int ReferenceAddressID { get => mL("ReferenceAddressID"); set => mSet("ReferenceAddressID", value); }
        public bool ReferenceAddressIDSpecified { get; set; }
        public int RepresentativeID { get => mL("RepresentativeID"); set => mSet("RepresentativeID", value); }
        public bool RepresentativeIDSpecified { get; set; }
        public int SalesContactID { get => mL("SalesContactID"); set => mSet("SalesContactID", value); }
        public bool SalesContactIDSpecified { get; set; }
        public int SalesPhaseID { get => mL("SalesPhaseID"); set => mSet("SalesPhaseID", value); }
        public bool SalesPhaseIDSpecified { get; set; }
    }
}
