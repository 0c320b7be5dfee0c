/*
 * Integration tests for the web front end run against the PostgreSQL database as a test user FET.
 * The constructor creates FET with two-factor authentication and a fixed TOTP secret, then logs
 * in, and Dispose logs off and deletes the user and its emergency codes. The tests cover the
 * two-factor login events, emergency codes, webshop image resizing, a CSV customer import, XML
 * dialog and tree view HTML, and PDF writing, reading and embedded invoice XML. Tests that touch
 * files or extra tables create their own temp folder or rows and remove them in a finally block,
 * so a failing assert does not leave them behind.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using dorrador.FrontendSystem.AspDialog;
using dorrador.FrontendSystem.AspTools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Print.PdfDocument;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>ERP web front end: dialogs, controls, two-factor login, HTML to PDF.</summary>
    public sealed class FrontendTests : IDisposable
    {
        private const string msApp = "FrontendTests";
        /// <summary>
        /// TOTP secret stored on the user; the two-factor test turns it into key bytes with UTF-8
        /// to compute the code the server expects.
        /// </summary>
        private const string msSecret = "FETSECRET123";
        private readonly ClientInfo moClientInfo;

        public FrontendTests()
        {
            // Deleting first keeps a user or codes left from an earlier run from clashing with the
            // insert.
            Exec("DELETE FROM tsUsers WHERE UserInitials='FET'; DELETE FROM tsTwoFactorEmergencyCodes WHERE UserInitials='FET';");
            // The password column gets the hash that UserPwd computes for FET and secret.
            // UseTwoFactorAuth is -1 and the secret key is stored, which the two-factor tests rely
            // on.
            Exec("INSERT INTO tsUsers (UserInitials, UserName, UserPwd, UserLanguage, InActive, UseTwoFactorAuth, TwoFactorAuthSecretKey) VALUES ('FET', 'frontend', '"
                + UserPwd.gsGetPWDHash(null, "FET", "secret") + "', 'D', 0, -1, '" + msSecret + "')");
            // Logs in with the password passed through StringFunctions.gsEncryptString.
            moClientInfo = ClientInfoMethods.goCreateClientInfo("frontend", StringFunctions.gsEncryptString("secret"), msApp);
        }

        public void Dispose()
        {
            ClientLogin.gbLogoff(moClientInfo);
            Exec("DELETE FROM tsUsers WHERE UserInitials='FET'; DELETE FROM tsTwoFactorEmergencyCodes WHERE UserInitials='FET';");
        }

        /// <summary>
        /// Runs one or more semicolon-separated statements on its own connection, outside the
        /// logged-in session; an SQL error throws and fails the test.
        /// </summary>
        private static void Exec(string sSql)
        {
            using (var oConn = new NpgsqlConnection(Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador"))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) oCmd.ExecuteNonQuery();
            }
        }

        /// <summary>Raises SysLogin/LoginCompleteCheckData as SysLoginComplete.aspx does; true when the login is refused.</summary>
        private bool mbLoginRefused(string sCode)
        {
            var oParams = new DynamicObject();
            // The code travels in the query string of an HttpRequest, which is handed to the event
            // as the Request property.
            oParams.set_Prop("Request", new HttpRequest("", "http://127.0.0.1/SysLoginComplete.aspx", "AuthenticatorCode=" + sCode));
            string sMsg = "";
            SysEvents.gbRaiseBeforeEventObject(moClientInfo, "SysLogin", "LoginCompleteCheckData", "", oParams, ref sMsg);
            // Refusal is read only from Cancel on the parameter object; the message in sMsg is
            // ignored.
            return oParams.get_bProp("Cancel");
        }

        [Fact]
        public void TwoFactorLoginTakesTheCurrentTotpOnlyOnce()
        {
            var oAdd = new DynamicObject();
            string sMsg = "";
            // The AdditionalLoginMethod event must add HTML to the login page that contains the
            // txtAuthenticatorCode input.
            SysEvents.gbRaiseBeforeEventObject(moClientInfo, "SysLogin", "AdditionalLoginMethod", "", oAdd, ref sMsg);
            Assert.Contains("txtAuthenticatorCode", oAdd.get_sProp("AddHTML"));

            // Uses the same secret bytes as stored for the user and OtpNet's default step and
            // digits.
            string sCode = new OtpNet.Totp(Encoding.UTF8.GetBytes(msSecret)).ComputeTotp();
            // The current code is accepted once and refused on reuse, so a TOTP counts only once.
            Assert.False(mbLoginRefused(sCode));
            Assert.True(mbLoginRefused(sCode));
            // A wrong six-digit code is refused; 111111 is used instead when the current code
            // happens to be 000000.
            Assert.True(mbLoginRefused(sCode == "000000" ? "111111" : "000000"));
        }

        [Fact]
        public void EmergencyCodesAreTakenInOrderAndOnce()
        {
            // Creates FET's emergency codes with CodeIndex starting at 1, then reads codes 1 and
            // 2.
            Assert.True(TwoFactorAuthenticatorMethodsCreate());
            string sFirst = DataMethods.gsGetDBValue(moClientInfo, "Code", "tsTwoFactorEmergencyCodes", "UserInitials='FET' AND CodeIndex=1", "");
            string sSecond = DataMethods.gsGetDBValue(moClientInfo, "Code", "tsTwoFactorEmergencyCodes", "UserInitials='FET' AND CodeIndex=2", "");
            // Code 2 is refused while code 1 is still unused, code 1 is accepted once and then
            // refused.
            Assert.True(mbLoginRefused(sSecond));
            Assert.False(mbLoginRefused(sFirst));
            Assert.True(mbLoginRefused(sFirst));
            // After one code has been used, four codes must still have CodeUsed=0.
            Assert.Equal(4, DataMethods.glGetDBCount(moClientInfo, "tsTwoFactorEmergencyCodes", "UserInitials='FET' AND CodeUsed=0", "CodeID"));
        }

        private bool TwoFactorAuthenticatorMethodsCreate() => FrontendApp.AspGeneral.TwoFactorAuthenticatorMethods.gbCreateEmergencyCodes(moClientInfo, "FET");

        [Fact]
        public void WebshopImageIsResizedOnceIntoItsSizeFolder()
        {
            // A unique temp folder serves as the document root, with a 400×300 PNG written as
            // Products/shirt.png.
            string sDocs = Path.Combine(Path.GetTempPath(), "fet_docs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(sDocs, "Products"));
            using (var oBmp = new System.Drawing.Bitmap(400, 300)) oBmp.Save(Path.Combine(sDocs, "Products", "shirt.png"), System.Drawing.Imaging.ImageFormat.Png);
            // Creates size FET_S, which the asserts expect to be 100 pixels wide, and document
            // 990001 pointing at the relative image path.
            Exec("DELETE FROM tdWebShopProductImages WHERE MainDocumentID=990001; DELETE FROM tdDocuments WHERE DocumentID=990001 OR DocumentPath LIKE 'Products/ImageSizes/FET_S/%';" +
                "DELETE FROM tdWPImageSizes WHERE SizeName='FET_S'; INSERT INTO tdWPImageSizes VALUES ('FET_S','Klein',100,0);" +
                "INSERT INTO tdDocuments (DocumentID, DocumentPath, DocumentDesc, DocumentType, PrivateDocID) VALUES (990001,'Products/shirt.png','shirt.png',27,0);");
            // sDocPath points the converter at the temp document root for both reading and
            // writing.
            moClientInfo.sDocPath = sDocs;
            try
            {
                var oSizes = new System.Collections.Generic.List<string> { "FET_S" };
                // Scaling to width 100 keeps the 4:3 ratio, so 400×300 becomes 100×75. The copy
                // lands in Products/ImageSizes/FET_S with its own document row, linked through
                // tdWebShopProductImages.
                Assert.True(FrontendApp.AspGeneral.DocMainTools.bConvertWebshopImages(moClientInfo, new System.Collections.Generic.List<int> { 990001 },
                    FrontendApp.AspGeneral.ImageDocuments.ImageConverterActionType.Skip, oSizes, "", ""));
                int lNewID = DataMethods.glGetDBValue(moClientInfo, "ImageDocumentID", "tdWebShopProductImages", "MainDocumentID=990001 AND ImageSizeName='FET_S'", 0);
                Assert.Equal("Products/ImageSizes/FET_S/shirt.png", DataMethods.gsGetDBValue(moClientInfo, "DocumentPath", "tdDocuments", "DocumentID=" + lNewID, ""));
                using (var oImg = System.Drawing.Image.FromFile(Path.Combine(sDocs, "Products", "ImageSizes", "FET_S", "shirt.png")))
                    Assert.Equal(new System.Drawing.Size(100, 75), oImg.Size);

                // A second run with the same size must reuse the existing copy: still one link row
                // and no shirt_1.png.
                FrontendApp.AspGeneral.DocMainTools.bConvertWebshopImages(moClientInfo, new System.Collections.Generic.List<int> { 990001 },
                    FrontendApp.AspGeneral.ImageDocuments.ImageConverterActionType.Skip, new System.Collections.Generic.List<string> { "FET_S" }, "", "");
                Assert.Equal(1, DataMethods.glGetDBCount(moClientInfo, "tdWebShopProductImages", "MainDocumentID=990001", "*"));
                Assert.False(File.Exists(Path.Combine(sDocs, "Products", "ImageSizes", "FET_S", "shirt_1.png")));
            }
            finally
            {
                // Removes the link, document and size rows even when an assert failed, then
                // deletes the temp folder.
                Exec("DELETE FROM tdWebShopProductImages WHERE MainDocumentID=990001; DELETE FROM tdDocuments WHERE DocumentID=990001 OR DocumentPath LIKE 'Products/ImageSizes/FET_S/%'; DELETE FROM tdWPImageSizes WHERE SizeName='FET_S';");
                Directory.Delete(sDocs, true);
            }
        }

        [Fact]
        public void CustomersAreImportedFromATextFileWhoseHeaderLineIsSkipped()
        {
            string sFile = Path.Combine(Path.GetTempPath(), "fet_import_" + Guid.NewGuid().ToString("N") + ".csv");
            // The file has the header line Nr;Name;Ort and a quoted name that contains the
            // delimiter; it is written as UTF-8 without a BOM.
            File.WriteAllText(sFile, "Nr;Name;Ort\r\nK1;\"Meier; Söhne\";Köln\r\nK2;FET Schulz;Bonn\r\n", new UTF8Encoding(false));
            Exec("DELETE FROM tdCustomers WHERE AddressID IN (SELECT AddressID FROM tdAddresses WHERE City IN ('Köln','Bonn')); DELETE FROM tdAddresses WHERE City IN ('Köln','Bonn');");
            // The first client value sets source file, delimiter ; and chkFirstLine -1 for
            // skipping the header. The second maps CSV column indexes: 0 to CustomerNumber, 1 to
            // Name1, 2 to City.
            ClientValues.gbSetClientValue(moClientInfo, "CustomersGetDataSource",
                "<Call><Params><DlgParams><txtSource>" + sFile + "</txtSource><cboDelimiter>;</cboDelimiter><chkFirstLine>-1</chkFirstLine></DlgParams></Params></Call>");
            ClientValues.gbSetClientValue(moClientInfo, "CustomersBaseCustomers",
                "<Call><Params><DlgParams><cbo_tdAddresses.Name1>1</cbo_tdAddresses.Name1><cbo_tdAddresses.City>2</cbo_tdAddresses.City><cbo_tdCustomers.CustomerNumber>0</cbo_tdCustomers.CustomerNumber></DlgParams></Params></Call>");
            try
            {
                // Expects the semicolon inside the quotes to be kept, K2 to land on the Bonn
                // address, no customer Nr from the header line, and the source file deleted by the
                // import.
                Assert.True(new FrontendApp.ASPImport.CustomerImport().gbImport(moClientInfo));
                Assert.Equal("Meier; Söhne", DataMethods.gsGetDBValue(moClientInfo, "Name1", "tdAddresses", "City='Köln' AND FromImport=-1", ""));
                Assert.Equal("K2", DataMethods.gsGetDBValue(moClientInfo, "c.CustomerNumber", "tdCustomers c INNER JOIN tdAddresses a ON a.AddressID=c.AddressID", "a.City='Bonn'", ""));
                Assert.Equal(0, DataMethods.glGetDBCount(moClientInfo, "tdCustomers", "CustomerNumber='Nr'", "*"));
                Assert.False(File.Exists(sFile));
            }
            finally
            {
                Exec("DELETE FROM tdCustomers WHERE AddressID IN (SELECT AddressID FROM tdAddresses WHERE City IN ('Köln','Bonn')); DELETE FROM tdAddresses WHERE City IN ('Köln','Bonn');");
                if (File.Exists(sFile)) File.Delete(sFile);
            }
        }

        [Fact]
        public void XmlDialogRendersItsFieldsWithTheValues()
        {
            var oDialog = new XmlDialog();
            // The dialog is not data-bound and holds an INPUT field Company and a CALENDAR field
            // Due.
            Assert.True(oDialog.bInit(moClientInfo, "<wfDialog DataBound=\"FALSE\"><wfDialogRow>" +
                "<wfDialogField><TYPE>INPUT</TYPE><NAME>Company</NAME><DESC>Firma</DESC></wfDialogField>" +
                "<wfDialogField><TYPE>CALENDAR</TYPE><NAME>Due</NAME></wfDialogField></wfDialogRow></wfDialog>"));
            // Values are set after bInit. The HTML must name the input txtCompany, escape the
            // quotes as &quot; and render the ISO date as dd.MM.yyyy in single quotes.
            oDialog.sValues = "<Values><Company>Muster \"GmbH\"</Company><Due>2026-03-15</Due></Values>";
            string sHTML = oDialog.sHTML();
            Assert.Contains("txtCompany", sHTML);
            Assert.Contains("Muster &quot;GmbH&quot;", sHTML);
            Assert.Contains("'15.03.2026'", sHTML);
        }

        [Fact]
        public void TreeViewShowsOnlyTheChildrenOfExpandedNodes()
        {
            var oTree = new AspTreeView(moClientInfo, "Docs");
            // Both top nodes are created with true and their children with false; only A is then
            // listed as expanded.
            AspTreeViewNode oOpen = oTree.Nodes.Add("A", "Angebote", true);
            oOpen.Nodes.Add("A1", "Angebot 4711", false);
            AspTreeViewNode oClosed = oTree.Nodes.Add("B", "Belege", true);
            oClosed.Nodes.Add("B1", "Beleg 0815", false);
            oTree.bSetExpandedNodes("A");
            string sHTML = oTree.sGetHTML();
            // A1 under the expanded node gets clsTreeNode, B stays visible as a top node, and B1
            // under the closed node gets clsTreeNodeHide.
            Assert.Matches("_trA1\"[^>]*class=\"clsTreeNode\"[^<]*>.*Angebot 4711", sHTML);
            Assert.Matches("_trB\"[^>]*class=\"clsTreeNode\"", sHTML);
            Assert.Matches("_trB1\"[^>]*class=\"clsTreeNodeHide\"", sHTML);
        }

        [Fact]
        public void HtmlBecomesAPdfWhoseTextRunsOverPages()
        {
            var oPdf = new PDFDocument();
            oPdf.PageFormat = PDFDocument.wfEnumPageFormats.A4;
            var sb = new StringBuilder("<html><head><style>p{color:red}</style></head><body><h1>Auftrag &amp; Lieferung</h1>");
            // With 120 paragraphs after the heading, the text must run onto a second A4 page.
            for (int i = 1; i <= 120; i++) sb.Append("<p>Zeile " + i + "</p>");
            Assert.True(oPdf.bWriteHTML(sb.Append("</body></html>").ToString()));
            byte[] oData = oPdf.oPDFStream();
            // Code page 28591 maps each byte to one character, so the PDF bytes can be searched as
            // text.
            string sPdf = Encoding.GetEncoding(28591).GetString(oData);
            Assert.StartsWith("%PDF-1.", sPdf);
            // The &amp; entity must appear as a literal & in the PDF text string, and the style
            // content must not be printed.
            Assert.Contains("(Auftrag & Lieferung)", sPdf);
            Assert.DoesNotContain("color:red", sPdf);

            var oRead = new PDFDocument();
            // Reading the bytes into a new PDFDocument and casting its ABCpdf Doc gives the page
            // count, which must be exactly 2.
            Assert.True(oRead.bRead(oData));
            var oDoc = (WebSupergoo.ABCpdf12.Doc)oRead.oGetABCPDF();
            Assert.Equal(2, oDoc.PageCount);
            // Finding Zeile 120 in the raw data shows that the last paragraph was written too.
            Assert.Contains("Zeile 120", Encoding.GetEncoding(28591).GetString(oDoc.GetData()));
        }

        [Fact]
        public void OrderPageIsSavedAsPdfNamedAfterTheOrderThroughTheRegisteredEvent()
        {
            string sApp = Path.Combine(Path.GetTempPath(), "fet_app_" + Guid.NewGuid().ToString("N"));
            // The handler saves under CustomUpload/<current database> below sAppPath, so that
            // folder is created inside a temp app root.
            string sDir = Path.Combine(sApp, "CustomUpload", moClientInfo.oClientProperties.get_sCurrentDatabase(true));
            Directory.CreateDirectory(sDir);
            Exec("DELETE FROM tdSalesOrders WHERE OrderID=990001; INSERT INTO tdSalesOrders (OrderID, OrderNumber) VALUES (990001, 'FET-4711');");
            moClientInfo.sAppPath = sApp;
            try
            {
                var oParam = new DynamicObject();
                oParam.set_Prop("DataSourceType", "SalesOrder");
                oParam.set_Prop("OrderID", 990001);
                oParam.set_Prop("PageHTML", "<html><body><b>Auftrag FET-4711</b></body></html>");
                // Raising the after event for PDFDocument/OrderPage with a SalesOrder source makes
                // the registered handler render PageHTML and save it under the order number, here
                // FET-4711.pdf.
                SysEvents.gbRaiseAfterEventObject(moClientInfo, "PDFDocument", "OrderPage", "", oParam);
                string sPdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(Path.Combine(sDir, "FET-4711.pdf")));
                Assert.Contains("(Auftrag FET-4711)", sPdf);
            }
            finally
            {
                Exec("DELETE FROM tdSalesOrders WHERE OrderID=990001;");
                Directory.Delete(sApp, true);
            }
        }

        [Fact]
        public void InvoiceXmlEmbeddedInThePdfIsReadBack()
        {
            var oPdf = new PDFDocument();
            Assert.True(oPdf.bWriteHTML("<p>Rechnung 4711</p>"));
            // The invoice XML is added after the HTML page is written.
            oPdf.AddZUGFeRDContent("<Invoice>4711 Grüße</Invoice>");
            var oRead = new PDFDocument();
            Assert.True(oRead.bRead(oPdf.oPDFStream()));
            string sName = "";
            // Reading back must return the XML with its umlauts intact and set the attachment name
            // ZUGFeRD-invoice.xml through the ref argument.
            Assert.Equal("<Invoice>4711 Grüße</Invoice>", oRead.sGetZUGFeRDContent(ref sName));
            Assert.Equal("ZUGFeRD-invoice.xml", sName);
        }
    }
}
