// Stand-in for EWS SearchFilter: evaluated against the items of the local store.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class SearchFilter
    {
        internal abstract bool mbMatches(object oItem);

        public sealed class IsEqualTo : SearchFilter
        {
            private readonly PropertyDefinition moProp; private readonly object moValue;
            public IsEqualTo(PropertyDefinition oProp, object oValue) { moProp = oProp; moValue = oValue; }
            internal override bool mbMatches(object oItem) => Equals(moProp.mGet(oItem), moValue);
        }

        public sealed class ContainsSubstring : SearchFilter
        {
            private readonly PropertyDefinition moProp; private readonly string msValue;
            /// <summary>
            /// Matching is always case-insensitive and anywhere in the value; the library's
            /// constructor that takes a containment mode and a comparison mode is not offered.
            /// </summary>
            public ContainsSubstring(PropertyDefinition oProp, string sValue) { moProp = oProp; msValue = sValue ?? ""; }
            internal override bool mbMatches(object oItem) =>
                (moProp.mGet(oItem) as string ?? "").IndexOf(msValue, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public sealed class SearchFilterCollection : SearchFilter
        {
            private readonly LogicalOperator mnOp; private readonly List<SearchFilter> moFilters = new List<SearchFilter>();
            public SearchFilterCollection(LogicalOperator nOp) { mnOp = nOp; }
            public void Add(SearchFilter oFilter) => moFilters.Add(oFilter);
            internal override bool mbMatches(object oItem) =>
                mnOp == LogicalOperator.And ? moFilters.All(o => o.mbMatches(oItem)) : moFilters.Any(o => o.mbMatches(oItem));
        }
    }
}
