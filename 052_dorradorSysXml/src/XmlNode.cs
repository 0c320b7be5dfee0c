using System.Xml;

namespace dorrador.Sys.Xml
{
    /// <summary>MSXML-like node over a System.Xml node.</summary>
    public class XmlNode
    {
        internal System.Xml.XmlNode moNode;
        internal XmlNode(System.Xml.XmlNode oNode) { moNode = oNode; }
        internal static XmlNode goWrap(System.Xml.XmlNode oNode) => oNode == null ? null : oNode is System.Xml.XmlDocument oDoc ? new XmlDocument(oDoc) : new XmlNode(oNode);

        /// <summary>Text content of the node and all its descendants.</summary>
        public string text { get => moNode.InnerText; set => moNode.InnerText = value; }
        /// <summary>The node as XML (outer XML).</summary>
        public string xml => moNode.OuterXml;
        public string innerXml { get => moNode.InnerXml; set => moNode.InnerXml = value; }
        public string nodeName => moNode.Name;
        public int nodeType => (int)moNode.NodeType;
        public string nodeValue { get => moNode.Value; set => moNode.Value = value; }
        public XmlNode previousSibling() => goWrap(moNode.PreviousSibling);
        public XmlNode nextSibling() => goWrap(moNode.NextSibling);

        /// <summary>First node matching the XPath, or null.</summary>
        public XmlNode selectSingleNode(string sXPath) => goWrap(moNode.SelectSingleNode(sXPath));
        public XmlNodeList selectNodes(string sXPath) => new XmlNodeList(moNode.SelectNodes(sXPath));
        public XmlNodeList childNodes() => new XmlNodeList(moNode.ChildNodes);
        public XmlNamedNodeMap attributes() => new XmlNamedNodeMap(moNode);

        /// <summary>Appends oChild; a node of another document is imported (copied) first.</summary>
        public XmlNode appendChild(XmlNode oChild) => goWrap(moNode.AppendChild(moImport(oChild)));
        /// <summary>Inserts oChild as first child.</summary>
        public XmlNode prependChild(XmlNode oChild) => goWrap(moNode.PrependChild(moImport(oChild)));
        private System.Xml.XmlNode moImport(XmlNode oChild)
        {
            System.Xml.XmlDocument oDoc = moNode as System.Xml.XmlDocument ?? moNode.OwnerDocument;
            return oChild.moNode.OwnerDocument == oDoc ? oChild.moNode : oDoc.ImportNode(oChild.moNode, true);
        }
        public XmlNode removeChild(XmlNode oChild) => goWrap(moNode.RemoveChild(oChild.moNode));

        /// <summary>Attribute value, or null when the attribute is missing.</summary>
        public string getAttribute(string sName) => (moNode as XmlElement)?.GetAttributeNode(sName)?.Value;

        /// <summary>Text of the sub node sSubNode, or sDefault when it is missing.</summary>
        public string gsGetXMLSubNodeText(string sSubNode, string sDefault = "") => XmlFunctions.gsGetXMLSubNodeText(this, sSubNode, sDefault);
    }
}
