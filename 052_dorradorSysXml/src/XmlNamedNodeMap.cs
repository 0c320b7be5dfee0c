namespace dorrador.Sys.Xml
{
    /// <summary>The attributes of a node (MSXML named node map).</summary>
    public class XmlNamedNodeMap
    {
        private readonly System.Xml.XmlNode moOwner;
        internal XmlNamedNodeMap(System.Xml.XmlNode oOwner) { moOwner = oOwner; }

        /// <summary>Attribute node by name, or null.</summary>
        public XmlNode get_getNamedItem(string sName) => XmlNode.goWrap(moOwner.Attributes?[sName]);
        public XmlNode setNamedItem(XmlNode oAttr) => XmlNode.goWrap(moOwner.Attributes.SetNamedItem(oAttr.moNode));
    }
}
