/*
 * Holds the row, script and collection types for a dialog described in XML. XmlDialogRow builds
 * one field per child node of its XML element. XmlDialogScript reads a script body from an XML
 * node; sHTML then resolves translation markers and the application name and may wrap the result
 * in a JavaScript tag. XmlDialogRows and XmlDialogScripts are ordered lists, created on first use,
 * with the same add, remove, count and clear rules as the field list. A script must be initialised
 * before sHTML, since sHTML reads the client info that bInit stores.
 */
using System;
using System.Runtime.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using System.Collections;

namespace dorrador.FrontendSystem.AspDialog
{
    public class XmlDialogRow
    {
        XmlDialogFields moFields;

        public XmlDialogFields Fields
        {
            get
            {
                // Created on first access, so Fields is never null for callers.
                if (moFields == null)
                    moFields = new XmlDialogFields();

                return moFields;
            }
        }

        public string sSwitchID { get; set; }
        public bool bSwitchOptional { get; set; }
        public string sSwitchDesc { get; set; }

        /// <summary>
        /// Appends one new XmlDialogField per child node of oNode, after any fields already
        /// present; the child nodes' content is not read here.
        /// </summary>
        public bool bInitFromXmlNode(ClientInfo oClientInfo, XmlNode oNode)
        {
            XmlDialogField oField;
            foreach (XmlNode oNode2 in (IEnumerable)oNode.childNodes())
            {
                oField = new XmlDialogField();
                Fields.bAdd(oField);
            }
            return true;
        }
    }

    public class XmlDialogRows : IEnumerable
    {
        Collection mcolRows;

        [IndexerName("oItem")]
        public XmlDialogRow this[int lIndex] { get { return (XmlDialogRow)mcolRows.get_Item(lIndex); } }

        public int lCount() { if (mcolRows == null) return 0; else return mcolRows.Count(); }

        public bool bAdd(XmlDialogRow oRow, int lPos = -1)
        {
            if (mcolRows == null)
                mcolRows = new Collection();

            // Same rule as the field list: a negative or beyond-count position appends; otherwise
            // the row is inserted at lPos with an empty key.
            if (lPos < 0 || lPos > mcolRows.Count())
                mcolRows.Add(oRow);
            else
                mcolRows.Add(oRow, "", lPos);

            return true;
        }

        public bool bRemove(int lIndex)
        {
            // Only an index above the count is rejected before the collection's Remove is called.
            if (mcolRows == null) return false;
            else if (lIndex > mcolRows.Count()) return false;

            mcolRows.Remove(lIndex);
            return true;
        }

        public IEnumerator GetEnumerator()
        {
            if (mcolRows == null)
                mcolRows = new Collection();

            return mcolRows.GetEnumerator();
        }

        public bool bClear()
        {
            mcolRows = null;
            return true;
        }
    }

    public class XmlDialogScript
    {
        /// <summary>
        /// When true, sHTML wraps the script in a SCRIPT tag; it is set false when the text already
        /// is a script element.
        /// </summary>
        bool mbAddScriptTag;
        string msScript;
        ClientInfo moClientInfo;

        public bool bInit(ClientInfo oClientInfo, string sScript)
        {
            return bInit(oClientInfo, sScript, true);
        }

        public bool bInit(ClientInfo oClientInfo, string sScript, bool bAddScriptTag)
        {
            moClientInfo = oClientInfo;
            msScript = sScript;
            mbAddScriptTag = bAddScriptTag;
            return true;
        }

        public bool bInitFromXmlNode(ClientInfo oClientInfo, XmlNode oNode)
        {
            string sScript;

            // Script Tag Found?
            XmlNode oScriptTag = null;
            // Finds the first child named script, compared lower-cased, so SCRIPT and Script also
            // match.
            for (int i = 0, loopTo = oNode.childNodes().length - 1; i <= loopTo; i++)
            {
                if (StringFunctions.LCase(oNode.childNodes().get_item(i).nodeName) == "script")
                {
                    oScriptTag = oNode.childNodes().get_item(i);
                    break;
                }
            }

            if (oScriptTag == null)
            {
                sScript = oNode.text;

                // Initialisieren
                bInit(oClientInfo, sScript, true);
            }
            else
            {
                // The element's xml includes its own script tags, which is why this branch passes
                // false and sHTML adds no second wrapper.
                sScript = oScriptTag.xml;

                // &amp; löschen, falls es vom Xml eingefügt wurde!
                sScript = StringFunctions.Replace(sScript, "&amp;", "&");

                // Initialisieren
                bInit(oClientInfo, sScript, false);
            }
            return true;
        }

        public string sHTML()
        {
            string sHTML = "";
            string sETS_HTML = "";
            string sTranslated = "";
            sETS_HTML = msScript;

            // Script übersetzen, falls gewünscht
            int lPos = StringFunctions.InStr(1, sETS_HTML, "$TRA$");
            // Each pass replaces the first $TRA$...$TRE$ span with its translation. Example: for
            // a$TRA$Hi$TRE$b, lPos is 2 and lPos2 is 9, so Mid takes 2 characters from position 7
            // (Hi), and the result is a, then the translation, then b from position 14.
            while (lPos > 0)
            {
                sTranslated = "";
                int lPos2 = StringFunctions.InStr(1, sETS_HTML, "$TRE$");
                if (lPos2 > 0)
                {
                    sTranslated = Dictionary.gsTranslate(moClientInfo, StringFunctions.Mid(sETS_HTML, lPos + 5, lPos2 - lPos - 5));
                    sETS_HTML = StringFunctions.Left(sETS_HTML, lPos - 1) + sTranslated + StringFunctions.Mid(sETS_HTML, lPos2 + 5);
                }
                else
                    sETS_HTML = StringFunctions.Left(sETS_HTML, lPos) + StringFunctions.Mid(sETS_HTML, lPos + 5);

                lPos = StringFunctions.InStr(1, sETS_HTML, "$TRA$");
            }

            // Replace AppName
            sETS_HTML = StringFunctions.Replace(sETS_HTML, "$AppName$", moClientInfo.sAppName);

            // Both branches start the output with a line break.
            if (mbAddScriptTag)
            {
                sHTML += StringFunctions.vbCrLf() + "<SCRIPT Language=\"JavaScript\">";
                sHTML += StringFunctions.vbCrLf() + sETS_HTML;
                sHTML += StringFunctions.vbCrLf() + "</SCRIPT>" + StringFunctions.vbCrLf();
            }
            else
                sHTML += StringFunctions.vbCrLf() + sETS_HTML;

            return sHTML;
        }
    }

    public class XmlDialogScripts : IEnumerable
    {
        Collection mcolScripts;

        [IndexerName("oItem")]
        public XmlDialogScript this[int lIndex] { get { return (XmlDialogScript)mcolScripts.get_Item(lIndex); } }

        public int lCount() { if (mcolScripts == null) return 0; else return mcolScripts.Count(); }

        public bool bAdd(XmlDialogScript oScript, int lPos = -1)
        {
            if (mcolScripts == null)
                mcolScripts = new Collection();

            if (lPos < 0 || lPos > mcolScripts.Count())
                mcolScripts.Add(oScript);
            else
                mcolScripts.Add(oScript, "", lPos);

            return true;
        }

        public bool bRemove(int lIndex)
        {
            if (mcolScripts == null) return false;
            else if (lIndex > mcolScripts.Count()) return false;

            mcolScripts.Remove(lIndex);
            return true;
        }

        /// <summary>
        /// Creates an empty collection when none exists, so enumerating after bClear yields nothing
        /// instead of failing.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            if (mcolScripts == null)
                mcolScripts = new Collection();

            return mcolScripts.GetEnumerator();
        }

        public bool bClear()
        {
            mcolScripts = null;
            return true;
        }
    }
}
