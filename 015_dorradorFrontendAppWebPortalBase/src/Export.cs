/*
 * Serialises a portal page or a single element, with their texts and properties, into XML by
 * reading table rows and writing one node per non-NULL column. A page holds its own row, its texts
 * and then the XML of each of its elements. Each element in turn holds its row, its texts and its
 * properties. All row writing goes through mAppendRows, which also maps column names onto the
 * casing listed in masNames.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    /// <summary>
    /// Writes pages and elements as the XML that Import reads back: one sub node per column
    /// (NULL columns left out), texts and properties as row lists.
    /// </summary>
    public static class Export
    {
        /// <summary>Columns Import reads by name (XPath is case-sensitive, the database gives lower case).</summary>
        private static readonly string[] masNames = { "PageID", "PageDesc", "StyleText", "ElementID", "ElementName", "ElementType", "TextName", "LanguageID", "TextContent", "TextContentLong", "PropertyName", "PropertyValue" };

        public static string gsGetPageXML(ClientInfo oClientInfo, int lPageID)
        {
            FastString osXml = new FastString();
            osXml.bAppend("<WPPage>");
            // With empty list and row node names, the page row's columns are written directly
            // under WPPage without a wrapper.
            mAppendRows(oClientInfo, osXml, "tdWPPages", "PageID=" + lPageID, "", "");
            mAppendRows(oClientInfo, osXml, "tdWPPageTexts", "PageID=" + lPageID, "WPPageTexts", "WPPageText");
            osXml.bAppend("<WPElements>");
            // Only element IDs are read here; each element is then exported by gsGetElementXML
            // with its own queries. ElementID after ElementIndex keeps the order stable when
            // indexes are equal.
            FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "PageID=" + lPageID, "", "ElementIndex,ElementID");
            while (!frs.EOF)
            {
                osXml.bAppend(gsGetElementXML(oClientInfo, frs[0].lValue));
                frs.MoveNext();
            }
            osXml.bAppend("</WPElements></WPPage>");
            return osXml.sString;
        }

        public static string gsGetElementXML(ClientInfo oClientInfo, int lElementID)
        {
            FastString osXml = new FastString();
            osXml.bAppend("<WPElement>");
            mAppendRows(oClientInfo, osXml, "tdWPElements", "ElementID=" + lElementID, "", "");
            mAppendRows(oClientInfo, osXml, "tdWPElementTexts", "ElementID=" + lElementID, "WPElementTexts", "WPElementText");
            mAppendRows(oClientInfo, osXml, "tdWPElementProperties", "ElementID=" + lElementID, "WPElementProperties", "WPElementProperty");
            osXml.bAppend("</WPElement>");
            return osXml.sString;
        }

        /// <summary>Rows of a table as column nodes; with sListNode each row is wrapped in sRowNode inside sListNode.</summary>
        private static void mAppendRows(ClientInfo oClientInfo, FastString osXml, string sTable, string sWhere, string sListNode, string sRowNode)
        {
            // Selecting * exports every column of the table, including ones that masNames does not
            // list.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", sTable, sWhere, "", "");
            // The list and row wrappers are checked separately; both callers pass either both
            // names empty or both set.
            if (sListNode != "") osXml.bAppend("<" + sListNode + ">");
            while (!rs.EOF)
            {
                if (sRowNode != "") osXml.bAppend("<" + sRowNode + ">");
                foreach (Field oField in rs.Fields)
                {
                    // NULL columns are skipped entirely, so the XML has no node for them rather
                    // than an empty one.
                    if (oField.Value == null || oField.Value is DBNull) continue;
                    // DateTime values are written with the fixed yyyy-MM-dd HH:mm:ss pattern;
                    // every other type uses the field's sValue.
                    string sValue = oField.Value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : oField.sValue;
                    // The case-insensitive match turns a column reported as "pageid" into
                    // "PageID". Names not found in masNames keep the database's spelling.
                    string sName = Array.Find(masNames, n => n.Equals(oField.Name, StringComparison.OrdinalIgnoreCase)) ?? oField.Name;
                    // Only the value is XML-encoded; the column name goes into the tag unchanged.
                    osXml.bAppend("<" + sName + ">" + XmlFunctions.gsXMLEncode(sValue) + "</" + sName + ">");
                }
                if (sRowNode != "") osXml.bAppend("</" + sRowNode + ">");
                rs.MoveNext();
            }
            if (sListNode != "") osXml.bAppend("</" + sListNode + ">");
        }
    }
}
