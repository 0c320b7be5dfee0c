/*
 * Wraps a System.Xml document in an MSXML-style DOM whose load methods return false and fill
 * parseError instead of throwing. Every load goes through mbLoad, which resets parseError and
 * empties the document on failure so that no partial content stays. File names for loading and
 * saving go through msPath.
 */
using System;
using System.IO;
using System.Xml;
using dorrador.Sys.FileObjects;

namespace dorrador.Sys.Xml
{
    /// <summary>MSXML-like DOM document; load errors go to parseError instead of exceptions.</summary>
    public class XmlDocument : XmlNode
    {
        public XmlParseError parseError = new XmlParseError();
        public XmlDocument() : base(new System.Xml.XmlDocument()) { }
        internal XmlDocument(System.Xml.XmlDocument oDoc) : base(oDoc) { }
        /// <summary>
        /// The cast holds because both constructors pass a System.Xml.XmlDocument to the base.
        /// </summary>
        private System.Xml.XmlDocument moDoc => (System.Xml.XmlDocument)moNode;

        public XmlNode documentElement => goWrap(moDoc.DocumentElement);

        /// <summary>Parses sXml; false (and parseError.reason) on invalid XML.</summary>
        public bool loadXML(string sXml) => mbLoad(() => moDoc.LoadXml(sXml));
        /// <summary>Loads a file (path or URL).</summary>
        public bool load(string sFileName) => mbLoad(() => moDoc.Load(msPath(sFileName)));
        /// <summary>
        /// Names containing "://" go to the loader as URLs; any other name is resolved by
        /// FileSystem.gsPath.
        /// </summary>
        private static string msPath(string s) => s.Contains("://") ? s : FileSystem.gsPath(s);
        public bool load(Stream oStream) => mbLoad(() => moDoc.Load(oStream));

        private bool mbLoad(Action oLoad)
        {
            // Resetting first means a successful load leaves reason as "" instead of an earlier
            // failure's text.
            parseError = new XmlParseError();
            try { oLoad(); return true; }
            catch (Exception e) { moDoc.RemoveAll(); parseError.reason = e.Message; return false; }
        }

        /// <summary>Removes all content.</summary>
        public void clear() => moDoc.RemoveAll();

        /// <summary>
        /// Created nodes belong to this document but stay detached until appended.
        /// </summary>
        public XmlNode createElement(string sName) => goWrap(moDoc.CreateElement(sName));
        public XmlNode createAttribute(string sName) => goWrap(moDoc.CreateAttribute(sName));
        public XmlNode createCDataSection(string sData) => goWrap(moDoc.CreateCDataSection(sData));

        /// <summary>Saves to a file, indented when bIndent.</summary>
        public void save(string sFileName, bool bIndent = false)
        {
            // Disposing the writer flushes it, so the file is complete only after the using block
            // ends.
            using (XmlWriter oWriter = XmlWriter.Create(msPath(sFileName), new XmlWriterSettings { Indent = bIndent }))
                moDoc.Save(oWriter);
        }
        public void saveFormated(string sFileName) => save(sFileName, true);
    }
}
