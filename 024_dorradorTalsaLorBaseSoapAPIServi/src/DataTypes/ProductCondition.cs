/*
 * Filters a product query by ID, product number range, names, matchcode, group, creation and
 * change dates, and a state filter. Unlike PurchaseOrderCondition it has no Specified flags. The
 * state filter is stored as an int under its key and cast to wfEnumProductStateFilter on each
 * read.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ProductCondition : DataObject
    {
        public DateTime ChangeDateFrom { get => mDt("ChangeDateFrom"); set => mSet("ChangeDateFrom", value); }
        public DateTime CreationDateFrom { get => mDt("CreationDateFrom"); set => mSet("CreationDateFrom", value); }
        public DateTime CreationOrChangeDateFrom { get => mDt("CreationOrChangeDateFrom"); set => mSet("CreationOrChangeDateFrom", value); }
        public string Matchcode { get => mS("Matchcode"); set => mSet("Matchcode", value); }
        public string Name1 { get => mS("Name1"); set => mSet("Name1", value); }
        public string Name2 { get => mS("Name2"); set => mSet("Name2", value); }
        public string ProductGroup { get => mS("ProductGroup"); set => mSet("ProductGroup", value); }
        public int ProductID { get => mL("ProductID"); set => mSet("ProductID", value); }
        public string ProductNumberFrom { get => mS("ProductNumberFrom"); set => mSet("ProductNumberFrom", value); }
        public string ProductNumberTo { get => mS("ProductNumberTo"); set => mSet("ProductNumberTo", value); }
        /// <summary>
        /// The cast back is not checked, so any stored int comes back as an enum value even if the
        /// enum has no name for it; the setter stores the enum's underlying int.
        /// </summary>
        public wfEnumProductStateFilter ProductStateFilter { get => (wfEnumProductStateFilter)mL("ProductStateFilter"); set => mSet("ProductStateFilter", (int)value); }
    }
}
