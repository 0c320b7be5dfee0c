// Stand-in for EWS PropertySet: the local store always hands out whole items, so the set only records what was asked.
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class PropertySet
    {
        public static readonly PropertySet IdOnly = new PropertySet(BasePropertySet.IdOnly);
        internal readonly BasePropertySet mnBase;
        internal readonly List<PropertyDefinition> moProps = new List<PropertyDefinition>();
        public PropertySet(BasePropertySet nBase, params PropertyDefinition[] aProps) { mnBase = nBase; moProps.AddRange(aProps); }
        public PropertySet(params PropertyDefinition[] aProps) : this(BasePropertySet.FirstClassProperties, aProps) { }
        public void Add(PropertyDefinition oProp) => moProps.Add(oProp);
    }

    public class ItemView
    {
        /// <summary>
        /// Unlike EWS views, there is no offset, so the searches return only the first PageSize
        /// entries.
        /// </summary>
        public ItemView(int lPageSize) { PageSize = lPageSize; }
        public int PageSize { get; }
        public PropertySet PropertySet { get; set; }
    }

    public class FolderView
    {
        public FolderView(int lPageSize) { PageSize = lPageSize; }
        public int PageSize { get; }
        public FolderTraversal Traversal { get; set; }
        public PropertySet PropertySet { get; set; }
    }
}
