using System.Collections;
using System.Collections.Generic;

namespace dorrador.Sys.Xml
{
    /// <summary>MSXML-like node list (a snapshot, so nodes can be removed while iterating).</summary>
    public class XmlNodeList : IEnumerable
    {
        private readonly List<XmlNode> moItems = new List<XmlNode>();
        internal XmlNodeList(IEnumerable oNodes) { foreach (System.Xml.XmlNode o in oNodes) moItems.Add(XmlNode.goWrap(o)); }
        public int length => moItems.Count;
        /// <summary>Node at 0-based index, or null.</summary>
        public XmlNode get_item(int lIndex) => lIndex >= 0 && lIndex < moItems.Count ? moItems[lIndex] : null;
        public IEnumerator GetEnumerator() => moItems.GetEnumerator();
    }
}
