using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Xml
{
    /// <summary>XML helpers: dialog parameter lookups, clause building, encoding, encryption.</summary>
    public static class XmlFunctions
    {
        private const string msTagOpen = "<wfXML>", msTagClose = "</wfXML>";

        /// <summary>Text of the node sNode in sXml (a bare name is searched at any depth); sDefault when the node is missing or empty or sXml is no XML.</summary>
        public static string gsGetXMLText(string sXml, string sNode, string sDefault = "")
        {
            XmlDocument oDoc = new XmlDocument();
            if (string.IsNullOrEmpty(sXml) || !oDoc.loadXML(sXml)) return sDefault;
            XmlNode oNode;
            try { oNode = oDoc.selectSingleNode(sNode.Contains("/") ? sNode : "//" + sNode); }
            catch (System.Xml.XPath.XPathException) { return sDefault; }
            return oNode == null || oNode.text.Length == 0 ? sDefault : oNode.text;
        }

        /// <summary>gsGetXMLText as extension (sParams.gsGetXMLText("chk…")); a bare call under using static takes the other overload.</summary>
        public static string gsGetXMLText(this string sXml, string sNode) => gsGetXMLText(sXml, sNode, "");

        /// <summary>gsGetXMLText as an integer; lDefault when missing, empty or not numeric.</summary>
        public static int glGetXMLTextValue(string sXml, string sNode, int lDefault = 0)
        {
            return double.TryParse(gsGetXMLText(sXml, sNode, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? (int)Math.Round(d) : lDefault;
        }

        /// <summary>Text of the sub node sSubNode (XPath relative to oNode); sDefault when oNode or the sub node is missing.</summary>
        public static string gsGetXMLSubNodeText(XmlNode oNode, string sSubNode, string sDefault = "")
        {
            XmlNode oSub = oNode?.selectSingleNode(sSubNode);
            return oSub == null ? sDefault : oSub.text;
        }

        /// <summary>
        /// Builds an AND clause from a definition "field:expr;field:expr" and the dialog values sXml. A field
        /// without value adds nothing; in expr $1 stands for the value (quotes doubled), $Date$ for it as SQL
        /// date and $DateAdd$ for the day after.
        /// </summary>
        public static string gsBuildClauseFromXML(string sDef, string sXml)
        {
            string sClause = "";
            foreach (string sPart in sDef.Split(';'))
            {
                int lPos = sPart.IndexOf(':');
                if (lPos < 1) continue;
                string sValue = gsGetXMLText(sXml, sPart.Substring(0, lPos).Trim(), "");
                if (sValue.Length == 0) continue;
                string sExpr = sPart.Substring(lPos + 1).Trim();
                if (sExpr.Contains("$Date"))
                {
                    DateTime dt = DataTypeFunctions.gdtCDate(sValue);
                    sExpr = sExpr.Replace("$DateAdd$", DataTools.gsDate2Sql(dt.AddDays(1))).Replace("$Date$", DataTools.gsDate2Sql(dt));
                }
                sExpr = sExpr.Replace("$1", sValue.Replace("'", "''"));
                sClause += (sClause.Length == 0 ? "" : " AND ") + sExpr;
            }
            return sClause;
        }

        /// <summary>gsBuildClauseFromXML on the dialog values as extension (sParams.XBuildClauseFromXML(sDef)).</summary>
        public static string XBuildClauseFromXML(this string sXml, string sDef) => gsBuildClauseFromXML(sDef, sXml);

        /// <summary>Converts dialog values (controls named with a 3-letter prefix, e.g. txtName) to record form (Name).</summary>
        public static string gsXmlConvertFromDialog(string sXml)
        {
            XmlDocument oDoc = new XmlDocument();
            if (!oDoc.loadXML(sXml)) return sXml;
            System.Xml.XmlDocument oSrc = (System.Xml.XmlDocument)oDoc.moNode, oDst = new System.Xml.XmlDocument();
            oDst.AppendChild(mConvertFromDialog(oDst, oSrc.DocumentElement, true));
            return oDst.OuterXml;
        }

        /// <summary>Copies an element with its sub-elements (e.g. XmlMasterPage2/DlgParams); control names lose their prefix.</summary>
        private static System.Xml.XmlElement mConvertFromDialog(System.Xml.XmlDocument oDst, System.Xml.XmlNode oNode, bool bRoot = false)
        {
            string sName = oNode.Name;
            if (!bRoot && sName.Length > 3 && char.IsLower(sName, 0) && char.IsLower(sName, 1) && char.IsLower(sName, 2) && !char.IsLower(sName, 3)) sName = sName.Substring(3);
            System.Xml.XmlElement oElem = oDst.CreateElement(sName);
            bool bChildren = false;
            foreach (System.Xml.XmlNode oChild in oNode.ChildNodes)
                if (oChild.NodeType == System.Xml.XmlNodeType.Element) { oElem.AppendChild(mConvertFromDialog(oDst, oChild)); bChildren = true; }
            if (!bChildren) oElem.InnerText = oNode.InnerText;
            return oElem;
        }

        /// <summary>Escapes &amp; &lt; &gt; " ' for XML text and attributes.</summary>
        public static string gsXMLEncode(string s)
        {
            return s == null ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>Reverses gsXMLEncode.</summary>
        public static string gsXMLDecode(string s)
        {
            return s == null ? "" : s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }

        /// <summary>Encrypts sText with sKey (AES) to hex, wrapped in &lt;wfXML&gt; tags unless bTags is false.</summary>
        public static string gsXMLEncrypt(string sText, string sKey, bool bTags = true)
        {
            using (Aes oAes = moAes(sKey))
            {
                oAes.GenerateIV();
                byte[] aData = Encoding.UTF8.GetBytes(sText ?? "");
                byte[] aCipher = oAes.CreateEncryptor().TransformFinalBlock(aData, 0, aData.Length);
                StringBuilder oHex = new StringBuilder();
                foreach (byte b in oAes.IV) oHex.Append(b.ToString("X2"));
                foreach (byte b in aCipher) oHex.Append(b.ToString("X2"));
                return bTags ? msTagOpen + oHex + msTagClose : oHex.ToString();
            }
        }

        /// <summary>Decrypts a gsXMLEncrypt result (bNoTags: given without the &lt;wfXML&gt; tags); "" when it cannot be decrypted.</summary>
        public static string gsXMLDecrypt(string sXml, string sKey, bool bNoTags = false)
        {
            string sHex = (sXml ?? "").Trim();
            if (!bNoTags)
            {
                if (!sHex.StartsWith(msTagOpen) || !sHex.EndsWith(msTagClose)) return "";
                sHex = sHex.Substring(msTagOpen.Length, sHex.Length - msTagOpen.Length - msTagClose.Length);
            }
            try
            {
                byte[] aAll = new byte[sHex.Length / 2];
                for (int i = 0; i < aAll.Length; i++) aAll[i] = Convert.ToByte(sHex.Substring(i * 2, 2), 16);
                using (Aes oAes = moAes(sKey))
                {
                    byte[] aIV = new byte[16];
                    Array.Copy(aAll, aIV, 16);
                    oAes.IV = aIV;
                    return Encoding.UTF8.GetString(oAes.CreateDecryptor().TransformFinalBlock(aAll, 16, aAll.Length - 16));
                }
            }
            catch (Exception) { return ""; }
        }

        private static Aes moAes(string sKey)
        {
            Aes oAes = Aes.Create();
            using (SHA256 oSha = SHA256.Create()) oAes.Key = oSha.ComputeHash(Encoding.UTF8.GetBytes(sKey ?? ""));
            return oAes;
        }
    }
}
