/*
 * Describes a price list: its ID, type, description, currency and validity window, the action and
 * base price list numbers, a tax key, price decimals and several flags. Every value here has its
 * own Specified flag, held as a plain auto-property that the value setter does not change.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class PriceList : DataObject
    {
        /// <summary>
        /// ActionPriceList and BasePriceList hold plain integers, and nothing here checks them
        /// against PriceListID.
        /// </summary>
        public int ActionPriceList { get => mL("ActionPriceList"); set => mSet("ActionPriceList", value); }
        public bool ActionPriceListSpecified { get; set; }
        public int BasePriceList { get => mL("BasePriceList"); set => mSet("BasePriceList", value); }
        public bool BasePriceListSpecified { get; set; }
        public string CurrUnit { get => mS("CurrUnit"); set => mSet("CurrUnit", value); }
        public bool CurrUnitSpecified { get; set; }
        public int GrossTaxKey { get => mL("GrossTaxKey"); set => mSet("GrossTaxKey", value); }
        public bool GrossTaxKeySpecified { get; set; }
        public bool InActive { get => mB("InActive"); set => mSet("InActive", value); }
        public bool InActiveSpecified { get; set; }
        public bool IsFavorite { get => mB("IsFavorite"); set => mSet("IsFavorite", value); }
        public bool IsFavoriteSpecified { get; set; }
        public bool NoDiscounts { get => mB("NoDiscounts"); set => mSet("NoDiscounts", value); }
        public bool NoDiscountsSpecified { get; set; }
        /// <summary>
        /// PriceDecimals is only stored, and this type applies no rounding with it.
        /// </summary>
        public int PriceDecimals { get => mL("PriceDecimals"); set => mSet("PriceDecimals", value); }
        public bool PriceDecimalsSpecified { get; set; }
        public string PriceListDesc { get => mS("PriceListDesc"); set => mSet("PriceListDesc", value); }
        public bool PriceListDescSpecified { get; set; }
        public int PriceListID { get => mL("PriceListID"); set => mSet("PriceListID", value); }
        public bool PriceListIDSpecified { get; set; }
        public int PriceListType { get => mL("PriceListType"); set => mSet("PriceListType", value); }
        public bool PriceListTypeSpecified { get; set; }
        /// <summary>
        /// PriceType is a bool in this type and uses the bool accessor, unlike the enum-typed
        /// PriceType on Order; nothing here converts between the two.
        /// </summary>
        public bool PriceType { get => mB("PriceType"); set => mSet("PriceType", value); }
        public bool PriceTypeSpecified { get; set; }
        public DateTime ValidFrom { get => mDt("ValidFrom"); set => mSet("ValidFrom", value); }
        public bool ValidFromSpecified { get; set; }
        public DateTime ValidTo { get => mDt("ValidTo"); set => mSet("ValidTo", value); }
        public bool ValidToSpecified { get; set; }
    }
}
