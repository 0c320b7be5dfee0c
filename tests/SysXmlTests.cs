/*
 * Exercises the XML helpers, the formula evaluator and zip extraction through their static calls
 * and small object models, each test standing on its own. The shared dialog string msParams feeds
 * both the text lookup and the clause building tests, so a change to its fields changes what
 * several assertions expect. The zip test works in a unique temp folder and removes it in a
 * finally block, so nothing is left behind even when an assertion fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using dorrador.Sys.Data;
using dorrador.Sys.Eval;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Zip;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Rules of Sys.Xml and the small Sys namespaces that reports, dialogs and jobs rest on.</summary>
    public class SysXmlTests
    {
        /// <summary>
        /// One Row of dialog fields: the customer-from value holds a single quote to test quote
        /// doubling, the customer-to field is empty to test that empty fields are left out, and the
        /// date uses the dd.MM.yyyy form.
        /// </summary>
        private const string msParams = "<DlgParams><Row><txtCustomerFromExt>10'1</txtCustomerFromExt><txtCustomerToExt></txtCustomerToExt>" +
            "<txtDateFrom>05.03.2024</txtDateFrom><chkAllDivisions>-1</chkAllDivisions></Row></DlgParams>";

        [Fact]
        public void GetXMLText_FindsBareNameAtAnyDepth_DefaultWhenMissingEmptyOrNoXml()
        {
            // A bare name finds the element at any depth below the root, and the "//" XPath form
            // gives the same value; a missing element, an empty element and text that is not XML
            // at all all return the default.
            Assert.Equal("-1", XmlFunctions.gsGetXMLText(msParams, "chkAllDivisions", ""));
            Assert.Equal("-1", XmlFunctions.gsGetXMLText(msParams, "//chkAllDivisions"));
            Assert.Equal("so.BookingDate", XmlFunctions.gsGetXMLText(msParams, "cboOrder", "so.BookingDate"));
            Assert.Equal("x", XmlFunctions.gsGetXMLText(msParams, "txtCustomerToExt", "x"));
            Assert.Equal("d", XmlFunctions.gsGetXMLText("no xml", "a", "d"));
            // The numeric variant converts the found text, so "-1" becomes -1, and returns the
            // given number when the element is absent.
            Assert.Equal(-1, XmlFunctions.glGetXMLTextValue(msParams, "chkAllDivisions", 0));
            Assert.Equal(7, XmlFunctions.glGetXMLTextValue(msParams, "cboGroup", 7));
        }

        [Fact]
        public void BuildClauseFromXML_OnlyFilledFields_QuotesDoubled_DatesAsSql()
        {
            // as the account reports (031) build their customer range and date clauses
            string sClause = XmlFunctions.gsBuildClauseFromXML("txtCustomerFromExt:CustomerNumber>='$1';txtCustomerToExt:CustomerNumber<='$1'", msParams);
            // The To field is empty, so only the first clause part is emitted, and the quote in
            // 10'1 is doubled inside the SQL literal.
            Assert.Equal("CustomerNumber>='10''1'", sClause);
            DateTime dt = DataTypeFunctions.gdtCDate("05.03.2024");
            // Both parts read txtDateFrom: $Date$ becomes the SQL form of that date and $DateAdd$
            // the SQL form of the next day, joined with AND; the txtDateTo part drops out because
            // msParams has no such element, and the space after the semicolon makes no difference.
            Assert.Equal("j.BookingDate>=" + DataTools.gsDate2Sql(dt) + " AND j.Date<" + DataTools.gsDate2Sql(dt.AddDays(1)),
                XmlFunctions.gsBuildClauseFromXML("txtDateFrom:j.BookingDate>=$Date$; txtDateFrom:j.Date<$DateAdd$;txtDateTo:j.BookingDate<=$Date$", msParams));
        }

        [Fact]
        public void XmlEncrypt_RoundTripsWithAndWithoutTags_OnlyWithTheKey()
        {
            // The inner text between the wfXML tags must survive URL escaping unchanged, so it can
            // be carried in a query string.
            string sEnc = XmlFunctions.gsXMLEncrypt("DB=tenant1", "key");
            Assert.StartsWith("<wfXML>", sEnc);
            string sUrl = sEnc.Replace("<wfXML>", "").Replace("</wfXML>", "");
            Assert.Equal(Uri.EscapeDataString(sUrl), sUrl);
            Assert.Equal("DB=tenant1", XmlFunctions.gsXMLDecrypt(sEnc, "key"));
            // Decryption also accepts the tagged form rebuilt by hand, the overload taking false
            // when encrypting and true when decrypting still round-trips, and a different key does
            // not return the plain text.
            Assert.Equal("DB=tenant1", XmlFunctions.gsXMLDecrypt("<wfXML>" + sUrl + "</wfXML>", "key"));
            Assert.Equal("DB=tenant1", XmlFunctions.gsXMLDecrypt(XmlFunctions.gsXMLEncrypt("DB=tenant1", "key", false), "key", true));
            Assert.NotEqual("DB=tenant1", XmlFunctions.gsXMLDecrypt(sEnc, "other"));
        }

        [Fact]
        public void Dom_ReadsAndBuildsLikeMsxml_AndConvertsDialogToRecordForm()
        {
            XmlDocument oDoc = new XmlDocument();
            // Malformed XML makes loadXML return false instead of throwing, and parseError.reason
            // then holds a message.
            Assert.False(oDoc.loadXML("<a><b>"));
            Assert.NotEqual("", oDoc.parseError.reason);
            Assert.True(oDoc.loadXML("<wfDialog><wfDialogRow><FIELD COLSPAN=\"2\"><NAME>txtName</NAME></FIELD></wfDialogRow></wfDialog>"));
            // childNodes is a method and get_item counts from zero; a missing attribute or
            // sub-node gives null rather than an exception.
            XmlNode oField = oDoc.documentElement.selectSingleNode("wfDialogRow").childNodes().get_item(0);
            Assert.Equal("2", oField.attributes().get_getNamedItem("COLSPAN").nodeValue);
            Assert.Null(oField.attributes().get_getNamedItem("ROWSPAN"));
            Assert.Null(oField.selectSingleNode("TYPE"));
            XmlNode oNew = oDoc.createElement("VALUE");
            // Text containing "<" is stored as text and read back unchanged; a null parent node
            // yields the default.
            oNew.text = "a<b";
            oField.appendChild(oNew);
            Assert.Equal("a<b", XmlFunctions.gsGetXMLSubNodeText(oField, "VALUE", ""));
            Assert.Equal("-", XmlFunctions.gsGetXMLSubNodeText(null, "VALUE", "-"));
            // The control prefixes (txt, cbo) are stripped from field names at any depth, while
            // wrapper elements such as Pages keep their names.
            Assert.Equal("<DlgParams><Name>Bob</Name><ProductID>5</ProductID></DlgParams>",
                XmlFunctions.gsXmlConvertFromDialog("<DlgParams><txtName>Bob</txtName><cboProductID>5</cboProductID></DlgParams>"));
            Assert.Equal("<Pages><XmlMasterPage2><DlgParams><Name>Bob</Name></DlgParams></XmlMasterPage2></Pages>",
                XmlFunctions.gsXmlConvertFromDialog("<Pages><XmlMasterPage2><DlgParams><txtName>Bob</txtName></DlgParams></XmlMasterPage2></Pages>"));
            Assert.Equal("a &lt; &amp;b", XmlFunctions.gsXMLEncode("a < &b"));
            Assert.Equal("a < &b", XmlFunctions.gsXMLDecode("a &lt; &amp;b"));
        }

        [Fact]
        public void Eval_QuantityFormulaWithPrecedence()
        {
            // 4^2 is 16, times 3 is 48, divided by (1+1) is 24, plus 2 is 26, so ^ binds tighter
            // than * and /, which bind tighter than +; unary minus and ".5" parse, and an unclosed
            // parenthesis throws FormatException.
            Assert.Equal(26.0, new EvalFunctions().Evaluate("2+3*4^2/(1+1)"), 6);
            Assert.Equal(-2.5, new EvalFunctions().Evaluate("-5*.5"), 6);
            Assert.Throws<FormatException>(() => new EvalFunctions().Evaluate("2*(3"));
        }

        [Fact]
        public void ExtractZip_OverwritesExistingFiles()
        {
            string sDir = Path.Combine(Path.GetTempPath(), "wfZipTest" + Guid.NewGuid().ToString("N"));
            string sZip = sDir + ".zip";
            try
            {
                Directory.CreateDirectory(Path.Combine(sDir, "src", "img"));
                File.WriteAllText(Path.Combine(sDir, "src", "img", "a.css"), "new");
                // The archive is built from src, so its entry is img/a.css, the same relative path
                // as the older file placed in dest.
                ZipFile.CreateFromDirectory(Path.Combine(sDir, "src"), sZip);
                Directory.CreateDirectory(Path.Combine(sDir, "dest", "img"));
                File.WriteAllText(Path.Combine(sDir, "dest", "img", "a.css"), "old");
                string sDest = Path.Combine(sDir, "dest");
                // sDest is passed by ref, so the file is read from whatever path the call leaves
                // in it.
                Assert.True(ZipFunctions.gbExtractZip(new ClientInfo(), sZip, ref sDest));
                Assert.Equal("new", File.ReadAllText(Path.Combine(sDest, "img", "a.css")));
            }
            finally
            {
                if (Directory.Exists(sDir)) Directory.Delete(sDir, true);
                File.Delete(sZip);
            }
        }
    }
}
