/*
 * Wraps one ABCpdf Doc, held in _moDoc, to build PDF output from HTML. SetPageSettingsStd reads
 * general properties, settings and the tdPrintForms or tdSmartReports row to choose the render
 * engine, margins, page size and content rectangle, and to store the paths of background and
 * append files. bWriteHTML then renders HTML into that rectangle, chains extra pages, flattens
 * them, overlays the stored background images and appends the stored PDF. bSaveToFile or
 * oPDFStream write the result, optionally through a PDF/A conformity pass with invoice XMP
 * metadata. State lives in instance fields, so settings must be applied before bWriteHTML, which
 * uses up and clears the background paths. Most methods catch exceptions, write them to the
 * Windows event log and return false, null or 0.
 */
using System;
using System.Linq;
using WebSupergoo.ABCpdf12;
using System.IO;
using dorrador.Sys.Tools;
using dorrador.Sys.Document;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Xml;

namespace dorrador.Sys.Print.PdfDocument
{
    /// <summary>
    /// Not thread-bound but stateful: one instance wraps one Doc, and the order SetPageSettingsStd,
    /// then bWriteHTML, then bSaveToFile or oPDFStream is what the fields assume.
    /// </summary>
    public class PDFDocument
    {
        private const string sLICENSEOLD = "YOUR_OLD_ABCPDF_LICENSE_KEY";
        private const string sLICENSE = "YOUR_ABCPDF_LICENSE_KEY";

        private const string sLICENSETEXT = "Professional License";
        /// <summary>
        /// The single ABCpdf document every method reads or changes; it can be replaced by the
        /// constructor, bSetABCPDF or Append, and it is disposed by bClear.
        /// </summary>
        private Doc _moDoc;
        private int _mlPrintFormId;
        private bool _mbPdfRenderTextAsText;
        private bool _mbPdfDefaultBrowserWidthPoints;
        /// <summary>
        /// Read from the print form's PDFBrowserWidthPointsFactor column; bWriteHTML treats 0 as 1
        /// before using it to scale the render width.
        /// </summary>
        private decimal _mcPdfDefaultBrowserWidthPointsFactor;
        public enum wfEnumPageFormats
        {
            A4 = 1,
            A4Ls = 2 //A4 Landscape
        }

        /// <summary>
        /// Set only by the dPageWidthCM and dPageHeightCM setters (true when width exceeds height);
        /// it decides how bSetPageSize splits margins and whether bWriteHTML swaps the rectangle
        /// sides.
        /// </summary>
        private bool _mbPdfFormatLandscape = false;

        /// <summary>
        /// Only records the last value given to bProtect; the individual flags below are what
        /// mSetProtection actually pushes to the encryption settings.
        /// </summary>
        private bool _mbIsProtectedAll;

        /// <summary>
        /// Dokument gegen die Bearbeitungen geschützt
        /// </summary>
        private bool _mbIsChangeProtected;

        /// <summary>
        /// Kopieren im Dokument verhindern
        /// </summary>
        private bool _mbIsCopyProtected;

        /// <summary>
        /// Editieren im Dokument verhindern
        /// </summary>
        private bool _mbIsEditProtected;

        /// <summary>
        /// Extrahieren im Dokument verhindern
        /// </summary>
        private bool _mbIsExtractProtected;

        /// <summary>
        /// Drucken von Dokumenten verhindern
        /// </summary>
        private bool _mbIsPrintProtected;
        /// <summary>
        /// Mirrors bFillFormsProtected; false means CanFillForms is allowed.
        /// </summary>
        private bool _mbIsFillFormsProtected;

        /// <summary>
        /// Das Passwort für den Schutz des Dokuments
        /// </summary>
        private string _msOwnerPassword;

        /// <summary>
        /// Das Passwort für den Kunden, um das Dokument anzusehen
        /// </summary>
        private string _msUserPassword;

        /// <summary>
        /// Letztes Bild, welches gerendert aber noch nicht im Dokument integriert wurde
        /// </summary>
        private string _msImagePath = "";
        /// <summary>
        /// Background file for page 1 only; when it is set and differs from _msImagePath, the
        /// regular background starts on page 2.
        /// </summary>
        private string _msImagePathFirst = "";

        /// <summary>
        /// Autor des erstellten Dokumentes
        /// </summary>
        private string _msAuthor = "";

        // Seitenangabe in Zentimeter
        private const decimal PageWidthA4Cm = 21m;
        private const decimal PageHeightA4Cm = 29.7m;
        /// <summary>
        /// Page size in centimetres as last given to the setters; bWriteHTML converts these to
        /// points when it sizes the background overlay.
        /// </summary>
        private decimal _mdPageWidthCm = PageWidthA4Cm; // Seitenbreite wenn Format Hochformat
        private decimal _mdPageHeightCm = PageHeightA4Cm; // Seitenbreite wenn Format Querformat

        // Rechteckangabe in Zentimeter
        private decimal _mdRectWidthCm = PageWidthA4Cm;
        /// <summary>
        /// Together with _mdRectWidthCm this is the content area in centimetres, the page minus
        /// margins; bWriteHTML sizes Doc.Rect from these two, not from the page size.
        /// </summary>
        private decimal _mdRectHeightCm = PageHeightA4Cm;

        // Seitenränder am Arbeitsblatt in Zentimeter
        private decimal _mdPageLeftMarginCm = System.Convert.ToDecimal(0);
        private decimal _mdPageTopMarginCm = System.Convert.ToDecimal(0);
        private decimal _mdPageRightMarginCm = System.Convert.ToDecimal(0);
        private decimal _mdPageBottomMarginCm = System.Convert.ToDecimal(0);

        /// <summary>
        /// Centimetres to PDF points, about 72 / 2.54. Example: 21 cm times 28.34 is 595.14 points
        /// before glCInt turns it into an integer.
        /// </summary>
        private const decimal Cm2PointsFactor = 28.34m;
        private const decimal Points2PixelFactor = 38.1m;

        /// <summary>
        /// PDF file appended after rendering in bWriteHTML; it is not cleared afterwards, so each
        /// bWriteHTML call on the same instance appends it again.
        /// </summary>
        private string _msAppendPDFPath = "";

        // SmartReportID 
        private int _mlSmartReportID = 0;
        /// <summary>
        /// Loaded from tdSmartReports in SetPageSettingsStd; it only takes effect in bWriteHTML
        /// when _mlSmartReportID is above 0.
        /// </summary>
        private bool _mbSmartReportNoBackgroundColors = false;

        /// <summary>
        /// Folder for the temporary HTML file used when the Chrome engine gets very long HTML;
        /// empty means bWriteHTML falls back to Path.GetTempPath.
        /// </summary>
        private string _msChromeTempFilePath = "";

        /// <summary>
        /// Upper bound on pages chained on by bWriteHTML; 0 or less keeps the built-in bound of
        /// 2500.
        /// </summary>
        private int _mlMaxPages = 0;
        /// <summary>
        /// Set by AddZUGFeRDContent with a schema; a value above 0 makes the PDF/A-3 output paths
        /// write the invoice XMP extension instead of only patching the pdfaid part.
        /// </summary>
        private int _mlSchemaID = 0;

        /// <summary>
        /// Enables the PDF/A conformity pass in bSaveToFile and oPDFStream; SetPageSettingsStd can
        /// switch it on but never resets it to false.
        /// </summary>
        public bool bUsePDFA = false;
        public bool bNoLinearize = false;

        /// <summary>
        /// PDF/A level chosen in the save paths: 0 gives PDF/A-1a, 6, 7 and 8 give PDF/A-3a, 3b and
        /// 3u with metadata handling, and any other value is cast straight to the ABCpdf
        /// conformance enum.
        /// </summary>
        public int lPDFAVersion = 0;

        /// <summary>
        /// Creates the Doc, checks the license info it reports and, if that info is not one of the
        /// expected values, installs the redistribution license and creates a fresh Doc so the new
        /// license applies to it.
        /// </summary>
        public PDFDocument()
        {
            _moDoc = new global::WebSupergoo.ABCpdf12.Doc();

            string sLicense = _moDoc.GetInfo(0, "License");

            // The Doc created before the license install is dropped; only the one made after it is
            // kept.
            if (sLicense != sLICENSETEXT && sLicense != sLICENSE)
            {

                // Einführung der neuen Lizenz
                XSettings.InstallRedistributionLicense(sLICENSE);
                _moDoc = new global::WebSupergoo.ABCpdf12.Doc();

            }
            // Default engine unless SetPageSettingsStd later picks Chrome.
            _moDoc.HtmlOptions.Engine = EngineType.Default;
        }

        ~PDFDocument()
        {

        }

        /// <summary>
        /// Disposes _moDoc without replacing it, so any later call on this instance works on the
        /// disposed Doc; always returns true unless Clear or Dispose throws.
        /// </summary>
        public bool bClear()
        {
            _moDoc.Clear();
            _moDoc.Dispose();
            return true;
        }

        /// <summary>
        /// Schema last passed to AddZUGFeRDContent(string, int); 0 when none was given.
        /// </summary>
        public int lSchemaID
        {
            get
            {
                return _mlSchemaID;
            }
        }

        public static int lGetPDFVersion()
        {
            return 8; //PDF 1.4
        }

        /// <summary>
        /// Pushes all six protection flags and both passwords to the Doc's encryption object; each
        /// protection setter calls it, so the Doc always reflects the current fields.
        /// </summary>
        private void mSetProtection()
        {
            global::WebSupergoo.ABCpdf12.XEncryption oXEnc;
            oXEnc = _moDoc.Encryption;
            oXEnc.CanChange = !_mbIsChangeProtected;
            oXEnc.CanCopy = !_mbIsCopyProtected;
            oXEnc.CanEdit = !_mbIsEditProtected;
            oXEnc.CanExtract = !_mbIsExtractProtected;
            oXEnc.CanPrint = !_mbIsPrintProtected;
            oXEnc.CanFillForms = !_mbIsFillFormsProtected;

            // Empty or null passwords are skipped, so assigning an empty value does not clear a
            // password already set on the encryption object.
            if (string.IsNullOrEmpty(_msOwnerPassword) == false)
                oXEnc.OwnerPassword = _msOwnerPassword;
            if (string.IsNullOrEmpty(_msUserPassword) == false)
                oXEnc.Password = _msUserPassword;
        }

        public int lPrintFormID
        {
            get
            {
                return _mlPrintFormId;
            }
        }

        /// <summary>
        /// Converts centimetres to whole points through glCInt. Example: A4 height 29.7 cm gives
        /// 841.698 before the conversion to int.
        /// </summary>
        public int glCm2Points(decimal dCm)
        {
            return DataTypeFunctions.glCInt(Cm2PointsFactor * dCm);
        }


        /// <summary>
        /// Besitzerpasswort des geschützten Dokuments
        /// </summary>
        public string sOwnerPassword
        {
            get
            {
                return _msOwnerPassword;
            }
            // Every assignment, including to the same value, re-applies the whole protection state
            // via mSetProtection.
            set
            {
                _msOwnerPassword = value;
                mSetProtection();
            }
        }


        /// <summary>
        /// Kundenpasswort des geschützten Dokuments
        /// </summary>
        public string sUserPassword
        {
            get
            {
                return _msUserPassword;
            }
            set
            {
                _msUserPassword = value;
                mSetProtection();
            }
        }


        /// <summary>
        /// Änderung am Dokument schützen
        /// </summary>
        public bool bProtect
        {
            get
            {
                return _mbIsProtectedAll;
            }
            set
            {
                _mbIsProtectedAll = value;
                // Setting true locks change, copy, edit, extract and form filling but leaves
                // printing as it was; setting false only stores the value and unlocks nothing.
                if (_mbIsProtectedAll == true)
                {
                    //Alles plompieren
                    bChangeProtected = true;
                    bCopyProtected = true;
                    bEditProtected = true;
                    bExtractProtected = true;
                    bFillFormsProtected = true;
                    // Verschlüsselung setzen
                    _moDoc.Encryption.Type = 2; // 40er Schlüssel
                }
            }
        }

        /// <summary>
        /// Änderung am Dokument schützen
        /// </summary>
        public bool bFillFormsProtected
        {
            get
            {
                return _mbIsFillFormsProtected;
            }
            set
            {
                _mbIsFillFormsProtected = value;
                mSetProtection();
            }
        }

        /// <summary>
        /// Änderung am Dokument schützen
        /// </summary>
        public bool bChangeProtected
        {
            get
            {
                return _mbIsChangeProtected;
            }
            set
            {
                _mbIsChangeProtected = value;
                mSetProtection();
            }
        }

        /// <summary>
        /// Kopieren im Dokument sperren
        /// </summary>
        public bool bCopyProtected
        {
            get
            {
                return _mbIsCopyProtected;
            }
            set
            {
                _mbIsCopyProtected = value;
                mSetProtection();
            }
        }

        /// <summary>
        /// Editieren im Dokument sperren
        /// </summary>
        public bool bEditProtected
        {
            get
            {
                return _mbIsEditProtected;
            }
            set
            {
                _mbIsEditProtected = value;
                mSetProtection();
            }
        }


        /// <summary>
        /// Drucken im Dokument sperren
        /// </summary>
        public bool bPrintProtected
        {
            get
            {
                return _mbIsPrintProtected;
            }
            set
            {
                _mbIsPrintProtected = value;
                mSetProtection();
            }
        }

        /// <summary>
        /// Extrahieren im Dokument sperren
        /// </summary>
        public bool bExtractProtected
        {
            get
            {
                return _mbIsExtractProtected;
            }
            set
            {
                _mbIsExtractProtected = value;
                mSetProtection();
            }
        }

        /// <summary>
        /// Die Format-Breite in cm (Immer Breite der Seite im Portrait-Modus)
        /// </summary>
        public decimal dPageWidthCM
        {
            get
            {
                return _mdPageWidthCm;
            }
            // MediaBox width is set in points and Rect is copied from the MediaBox, so any earlier
            // rectangle position or margin offset is lost until bWriteHTML sets it again.
            set
            {
                _mdPageWidthCm = value;
                _moDoc.MediaBox.Width = glCm2Points(_mdPageWidthCm);
                // Auch die Darstellungsbox in der gleichen Dimension oeffnen
                _moDoc.Rect.String = _moDoc.MediaBox.String;
                // The comparison uses the current height, so when both sides change, as in
                // bSetPageSize, the height setter that runs second decides the final orientation.
                if (_mdPageWidthCm > _mdPageHeightCm)
                    _mbPdfFormatLandscape = true;
                else
                    _mbPdfFormatLandscape = false;
            }
        }

        /// <summary>
        /// Die Format-Höhe in cm (IImmer Höhe der Seite im Portrait-Modus)
        /// </summary>
        public decimal dPageHeightCM
        {
            get
            {
                return _mdPageHeightCm;
            }
            // Same pattern as the width setter: MediaBox height in points, Rect reset to the
            // MediaBox, orientation recomputed.
            set
            {
                _mdPageHeightCm = value;
                _moDoc.MediaBox.Height = glCm2Points(_mdPageHeightCm);
                // Auch die Darstellungsbox in der gleichen Dimension oeffnen
                _moDoc.Rect.String = _moDoc.MediaBox.String;
                // Equal width and height count as portrait.
                if (_mdPageHeightCm < _mdPageWidthCm)
                    _mbPdfFormatLandscape = true;
                else
                    _mbPdfFormatLandscape = false;
            }
        }

        public decimal dPageLeftMargin
        {
            get
            {
                return _mdPageLeftMarginCm;
            }
            set
            {
                _mdPageLeftMarginCm = value;
            }
        }

        public decimal dPageRightMargin
        {
            get
            {
                return _mdPageRightMarginCm;
            }
            set
            {
                _mdPageRightMarginCm = value;
            }
        }

        public decimal dPageTopMargin
        {
            get
            {
                return _mdPageTopMarginCm;
            }
            set
            {
                _mdPageTopMarginCm = value;
            }
        }

        public decimal dPageBottomMargin
        {
            get
            {
                return _mdPageBottomMarginCm;
            }
            set
            {
                _mdPageBottomMarginCm = value;
            }
        }

        /// <summary>
        /// Sets the page size, then derives the content rectangle by subtracting the margins
        /// currently stored, so margins must be set before this call to take effect. Returns false
        /// and logs if anything throws.
        /// </summary>
        public bool bSetPageSize(decimal dWidthCm, decimal dHeightCm)
        {
            try
            {
                dPageWidthCM = dWidthCm;
                dPageHeightCM = dHeightCm;
                // In landscape the margins are subtracted across the swapped axes. Example: 29.7 x
                // 21 with 1 cm on every side gives rect height 27.7 and rect width 19; bWriteHTML
                // later swaps these in points so the wider side becomes the width.
                if (_mbPdfFormatLandscape)
                {
                    _mdRectHeightCm = dWidthCm - dPageLeftMargin - dPageRightMargin;
                    _mdRectWidthCm = dHeightCm - dPageTopMargin - dPageBottomMargin;
                }
                else
                {
                    _mdRectWidthCm = dWidthCm - dPageLeftMargin - dPageRightMargin;
                    _mdRectHeightCm = dHeightCm - dPageTopMargin - dPageBottomMargin;
                }
            }

            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bSetPageSize: " + Ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Format umdrehen
        /// </summary>
        public void TransformLandscape()
        {
            // Swaps the page sides only when the page is portrait; a square page stays portrait
            // because the swap gives the same size.
            if (_mbPdfFormatLandscape == false)
            {
                bSetPageSize(dPageHeightCM, dPageWidthCM);
            }
        }

        /// <summary>
        /// Format umdrehen
        /// </summary>
        public void TransformPortrait()
        {
            // Swaps back only when currently landscape, recomputing the rectangle through
            // bSetPageSize.
            if (_mbPdfFormatLandscape)
            {
                bSetPageSize(dPageHeightCM, dPageWidthCM);
            }
        }

        /// <summary>
        /// Write-only; sets page size only, not margins or the content rectangle fields.
        /// </summary>
        public PDFDocument.wfEnumPageFormats PageFormat
        {
            set
            {
                switch (value)
                {
                    case PDFDocument.wfEnumPageFormats.A4:
                        dPageWidthCM = PageWidthA4Cm;
                        dPageHeightCM = PageHeightA4Cm;
                        break;
                    case PDFDocument.wfEnumPageFormats.A4Ls:
                        dPageWidthCM = PageHeightA4Cm;
                        dPageHeightCM = PageWidthA4Cm;
                        break;
                }
            }
        }

        /// <summary>
        /// Shortcut with no background suppression and no smart report.
        /// </summary>
        public void SetPageSettingsStd(ClientInfo oClientInfo, int lPrintFormID = 0)
        {
            SetPageSettingsStd(oClientInfo, lPrintFormID, false);
        }

        public void SetPageSettingsStd(ClientInfo oClientInfo, int lPrintFormID, bool bNoBackground)
        {
            SetPageSettingsStd(oClientInfo, lPrintFormID, bNoBackground, 0);
        }

        /// <summary>
        /// Reads all PDF settings for a print form or smart report and prepares the Doc: engine,
        /// quality, PDF/A, version, margins, background files and page size. Any exception is
        /// logged and the method returns with whatever was applied so far.
        /// </summary>
        public void SetPageSettingsStd(ClientInfo oClientInfo, int lPrintFormID, bool bNoBackground, int lSmartReportID)
        {
            try
            {
                _mlSmartReportID = lSmartReportID;
                // The background-colour flag is only loaded for a positive smart report ID;
                // otherwise it keeps its previous value.
                if (lSmartReportID > 0)
                    _mbSmartReportNoBackgroundColors = DataMethods.gbGetDBValue(oClientInfo, "PDFNoBackgroundColors", "tdSmartReports", "ReportID=" + lSmartReportID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // A missing or non-positive quality becomes 101, which keeps bWriteHTML's Chrome
                // size reduction (run only for 1 to 99) switched off.
                int lQuality = GeneralProperties.glGetGeneralProperty(oClientInfo, "PDFImageQuality");
                if (lQuality <= 0)
                    lQuality = 101;
                _moDoc.HtmlOptions.ImageQuality = lQuality;

                _msAuthor = GeneralProperties.gsGetGeneralProperty(oClientInfo, "DatabaseDesc");

                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseHTMLLinksInPDF", false, 0, 0))
                    _moDoc.HtmlOptions.AddLinks = true;

                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "CreatePDFAFormat", false, 0, 0))
                    bUsePDFA = true;

                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "CreatePDFNoLinearize", false, 0, 0))
                    bNoLinearize = true;

                // Applied to the Doc here and again in the save paths, since bNoLinearize is
                // public and may be set later.
                if (bNoLinearize) _moDoc.SaveOptions.Linearize = false;

                if (bUsePDFA)
                    lPDFAVersion = GeneralProperties.glGetGeneralProperty(oClientInfo, "CreatePDFAFormatVersion");

                int lVersion = GeneralProperties.glGetGeneralProperty(oClientInfo, "CreatePDFVersion");
                // A non-zero CreatePDFVersion is written as the root object's version; 0 leaves
                // the Doc default.
                if (lVersion != 0)
                {
                    _moDoc.ObjectSoup[_moDoc.Root].Version = lVersion;
                }

                // Chrome is chosen if either the general property or the setting PDFEngineChrome
                // is true, or, for a smart report, either PDFEngineChromeSR source is true.
                bool bUseChrome = false;

                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PDFEngineChrome", false, 0, 0) ||
                    Main.Settings.gsGetSetting(oClientInfo, "PDFEngineChrome", "").gbCBool()
                    )
                {
                    bUseChrome = true;
                }

                if (lSmartReportID != 0 &&
                    (GeneralProperties.gbGetGeneralProperty(oClientInfo, "PDFEngineChromeSR", false, 0, 0) ||
                    Main.Settings.gsGetSetting(oClientInfo, "PDFEngineChromeSR", "").gbCBool())
                    )
                {
                    bUseChrome = true;
                }

                // A smart report whose UseIEEngine column is true overrides both Chrome switches
                // and keeps the default engine.
                if (bUseChrome && lSmartReportID > 0)
                {
                    if (DataMethods.gbGetDBValue(oClientInfo, "UseIEEngine", "tdSmartReports", "ReportID=" + lSmartReportID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        bUseChrome = false;
                    }
                    
                }


                if (bUseChrome)
                {
                    _moDoc.HtmlOptions.Engine = EngineType.Chrome;

                    // The general property wins; the setting is read only when the property is
                    // empty.
                    string sTempPath = GeneralProperties.gsGetGeneralProperty(oClientInfo, "PDFEngineChromeTempPath");
                    if (sTempPath.bIsNullOrEmpty())
                        sTempPath = Main.Settings.gsGetSetting(oClientInfo, "PDFEngineChromeTempPath");

                    _msChromeTempFilePath = sTempPath;

                }
                else
                    _moDoc.HtmlOptions.Engine = EngineType.Default;

                // Non-numeric or missing settings end up as whatever glCInt returns, and values of
                // 0 or less keep bWriteHTML's default bound.
                _mlMaxPages = DataTypeFunctions.glCInt(Main.Settings.gsGetSetting(oClientInfo, "PDFDocumentMaxPages"));

                bool bIsFromFormSize = false;

                _mbPdfRenderTextAsText = DataTypeFunctions.gbCBool(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFRenderTextAsText"));

                _mbPdfDefaultBrowserWidthPoints = DataTypeFunctions.gbCBool(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFDefaultBrowserWidthPoints"));


                // The print form ID is stored only when non-zero, so calling again with 0 keeps a
                // form ID from an earlier call.
                if (lPrintFormID != 0)
                {

                    _mlPrintFormId = lPrintFormID;

                    bIsFromFormSize = DataTypeFunctions.gbCBool(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFUseHtmlSizeAsRectSize"));

                }

                // Margins start from general properties and may be replaced by the print form row
                // below.
                decimal dLeft = DataTypeFunctions.gcCCur(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFMarginLeftCM"));
                decimal dRight = DataTypeFunctions.gcCCur(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFMarginRightCM"));
                decimal dTop = DataTypeFunctions.gcCCur(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFMarginTopCM"));
                decimal dBottom = DataTypeFunctions.gcCCur(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFMarginBottomCM"));

                if (_mlPrintFormId != 0)
                {
                    // Was ist in der Formular-Tabelle als Grundeinstellung eingestellt

                    Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPrintForms", "FormID=" + _mlPrintFormId.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Umrandungseinstellungen für dieses Formular
                    if (oRs.RecordCount > 0)
                    {
                        // If any of the four form margins is non-zero, all four are taken from the
                        // row, zeros included. Example: row left 2, others 0, general margins all
                        // 1, giving margins 2, 0, 0, 0.
                        if ((oRs["PDFMarginLeftCM"].cValue != 0 |
                            oRs["PDFMarginRightCM"].cValue != 0 |
                            oRs["PDFMarginTopCM"].cValue != 0 |
                            oRs["PDFMarginBottomCM"].cValue != 0))
                        {
                            dLeft = oRs["PDFMarginLeftCM"].cValue;
                            dRight = oRs["PDFMarginRightCM"].cValue;
                            dTop = oRs["PDFMarginTopCM"].cValue;
                            dBottom = oRs["PDFMarginBottomCM"].cValue;
                        }
                    }
                }

                // Stored before any size is set, because the size branches below add these margins
                // to the content rectangle.
                dPageLeftMargin = dLeft;
                dPageRightMargin = dRight;
                dPageTopMargin = dTop;
                dPageBottomMargin = dBottom;


                decimal dWidth = 0;
                decimal dHeight = 0;
                decimal dWidthRect = 0;
                decimal dHeightRect = 0;

                string sFormSize = string.Empty;

                // Global fixed content size, used only when the form gives neither a usable
                // PageSize rectangle nor its own fixed width and height.
                decimal dFixWidth = DataTypeFunctions.gcCCur(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFFixWidthCM"));
                decimal dFixHeight = DataTypeFunctions.gcCCur(GeneralProperties.gvntGetGeneralProperty(oClientInfo, "PDFFixHeightCM"));

                if (_mlPrintFormId != 0)
                {
                    // Was ist in der Formular-Tabelle als Grundeinstellung eingetagen
                    Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPrintForms", "FormID=" + _mlPrintFormId.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Umrandungseinstellungen für dieses Formular
                    if (oRs.RecordCount > 0)
                    {
                        dWidth = oRs["PDFFixWidthCM"].cValue;
                        dHeight = oRs["PDFFixHeightCM"].cValue;
                        sFormSize = oRs["PageSize"].sValue;

                        // PageSize is split on ';' and items 1 and 2 are read as width and height
                        // in centimetres; item 0 is not used here, and fewer than three items
                        // throws into the outer catch.
                        if (string.Empty != sFormSize)
                        {
                            string[] sSplPageSize = sFormSize.Split(new char[] { ';' });

                            string sWidthCm = sSplPageSize[1];
                            string sHeightCm = sSplPageSize[2];

                            // The decimal separator is taken from how the current culture formats
                            // 0.1, so both "21,5" and "21.5" become parseable for
                            // Convert.ToDecimal.
                            string sExistSeperator = System.Convert.ToString(0.1).Mid(2, 1);

                            sWidthCm = sWidthCm.Replace(",".ToString(), sExistSeperator);
                            sWidthCm = sWidthCm.Replace(".".ToString(), sExistSeperator);

                            sHeightCm = sHeightCm.Replace(",".ToString(), sExistSeperator);
                            sHeightCm = sHeightCm.Replace(".".ToString(), sExistSeperator);

                            dWidthRect = Convert.ToDecimal(sWidthCm);
                            dHeightRect = Convert.ToDecimal(sHeightCm);
                        }

                        try
                        {
                            // If reading this column throws, the error is ignored and the factor
                            // keeps its previous value.
                            _mcPdfDefaultBrowserWidthPointsFactor = oRs["PDFBrowserWidthPointsFactor"].cValue;
                        }
                        catch
                        {

                        }

                    }
                }

                // Anwendungsereignis auslösen
                DynamicObject oEvArgs = new DynamicObject();
                // Handlers of the SetBackgroundImage event get the IDs, the flag and this
                // instance, and can set CancelDefault to skip loading the form's background and
                // append files.
                oEvArgs.set_Prop("PrintFormID", lPrintFormID);
                oEvArgs.set_Prop("SmartReportID", lSmartReportID);
                oEvArgs.set_Prop("NoBackground", bNoBackground);
                oEvArgs.set_Prop("PDFDocument", this);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PDFDocument", "SetBackgroundImage", "", oEvArgs);

                // Runs for either a print form or a smart report; bAddDocument reads from
                // tdSmartReports whenever the smart report ID is non-zero.
                if ((lPrintFormID != 0 | lSmartReportID != 0) && (bNoBackground == false && !oEvArgs.get_bProp("CancelDefault", false)))
                    bAddDocument(oClientInfo, lPrintFormID, lSmartReportID);

                // Size priority: form PageSize when PDFUseHtmlSizeAsRectSize is set, then form
                // fixed size, then global fixed size, then form PageSize, then A4. Each of the
                // first four treats the value as content size and adds margins. Example: 19 x 27.7
                // with 1 cm margins gives a 21 x 29.7 page.
                if (bIsFromFormSize && (dWidthRect != 0 && dHeightRect != 0))
                {
                    _mdRectWidthCm = dWidthRect;
                    _mdRectHeightCm = dHeightRect;
                    dPageWidthCM = _mdRectWidthCm + dPageLeftMargin + dPageRightMargin;
                    dPageHeightCM = _mdRectHeightCm + dPageTopMargin + dPageBottomMargin;
                }
                else if (dWidth != 0 && dHeight != 0)
                {
                    _mdRectWidthCm = dWidth;
                    _mdRectHeightCm = dHeight;
                    dPageWidthCM = _mdRectWidthCm + dPageLeftMargin + dPageRightMargin;
                    dPageHeightCM = _mdRectHeightCm + dPageTopMargin + dPageBottomMargin;
                }
                else if (dFixWidth != 0 && dFixHeight != 0)
                {
                    _mdRectWidthCm = dFixWidth;
                    _mdRectHeightCm = dFixHeight;
                    dPageWidthCM = dFixWidth + dPageLeftMargin + dPageRightMargin;
                    dPageHeightCM = dFixHeight + dPageTopMargin + dPageBottomMargin;
                }
                else if (sFormSize != string.Empty)
                {
                    _mdRectWidthCm = dWidthRect;
                    _mdRectHeightCm = dHeightRect;
                    dPageWidthCM = _mdRectWidthCm + dPageLeftMargin + dPageRightMargin;
                    dPageHeightCM = _mdRectHeightCm + dPageTopMargin + dPageBottomMargin;
                }
                else
                {
                    // This fallback sets only the page size; the content rectangle fields keep
                    // their earlier values.
                    PageFormat = PDFDocument.wfEnumPageFormats.A4;
                }
            }
            catch (Exception Ex)
            {
                // Errors here are only logged; callers get no result and see no exception.
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.SetPageSizeStd: " + Ex.Message);
            }
        }

        /// <summary>
        /// Renders the HTML into the prepared content rectangle, chains further pages until the
        /// content ends or the page bound is reached, flattens every page, overlays stored
        /// backgrounds, appends the stored PDF and, for Chrome, may reduce image size. Returns
        /// false and logs on failure.
        /// </summary>
        public bool bWriteHTML(string sHTML)
        {
            global::WebSupergoo.ABCpdf12.Doc oDoc;
            int lPageId;
            int lPageCounter = 0;

            // Bound on pages added by the chaining loop, not counting the first page created by
            // AddImageHtml or AddImageUrl.
            int lMaxPages = 2500;

            if (_mlMaxPages > 0)
            {
                lMaxPages = _mlMaxPages;
            }



            oDoc = _moDoc;


            // The rectangle is sized from the content area in centimetres, so the margins set
            // earlier determine the rendered area.
            oDoc.Rect.Height = glCm2Points(_mdRectHeightCm);
            oDoc.Rect.Width = glCm2Points(_mdRectWidthCm);


            // bSetPageSize stores the landscape rectangle sides swapped, so this puts the longer
            // side back on Width. Example: 19 x 27.7 cm becomes width about 785 and height about
            // 538 points.
            if (_mbPdfFormatLandscape)
            {
                if (oDoc.Rect.Height > oDoc.Rect.Width)
                {
                    var buff = oDoc.Rect.Height;
                    oDoc.Rect.Height = oDoc.Rect.Width;
                    oDoc.Rect.Width = buff;
                }
            }


            // Without any margin the rectangle keeps the position it already had.
            if (_mdPageLeftMarginCm > 0 | _mdPageRightMarginCm > 0 | _mdPageTopMarginCm > 0 | _mdPageBottomMarginCm > 0)
            {
                try
                {
                    // Left, Bottom, (= Width), Height
                    double dLeft = glCm2Points(_mdPageLeftMarginCm);
                    // PDF coordinates grow upwards, so the bottom is the page top minus the top
                    // margin minus the rectangle height. Example: A4 portrait with 1 cm margins
                    // gives about 841 - 28 - 785, roughly 28 points.
                    double dTop = oDoc.MediaBox.Top - glCm2Points(_mdPageTopMarginCm) - oDoc.Rect.Height;
                    oDoc.Rect.Position(dLeft, dTop);
                }
                catch (Exception Ex)
                {
                    System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bWriteHTML; set margins error: " + Ex.Message);
                }
            }





            try
            {

                // One retry and a long timeout are set for every render of this Doc.
                oDoc.HtmlOptions.RetryCount = 1;
                oDoc.HtmlOptions.Timeout = 3600000;

                // Workaround wegen der Textseiten Hintergrundbilder
                if (oDoc.Rendering.DotsPerInch < 150)
                    oDoc.Rendering.DotsPerInch = 150;

                // Eingestellt in den generellen Eigenschaften
                if (_mbPdfRenderTextAsText)
                    oDoc.SetInfo(0, "rendertextastext", "1");
                else
                    oDoc.SetInfo(0, "rendertextastext", "0");

                // The width passed to AddImageHtml and AddImageUrl: 0 when
                // PDFDefaultBrowserWidthPoints is set, otherwise derived from the rectangle width.
                int lIntelligentLargePdfOption = 1000;
                if (_mbPdfDefaultBrowserWidthPoints)
                    lIntelligentLargePdfOption = 0;
                else
                {
                    try
                    {
                        // A factor never loaded from a form stays 0 and is treated as 1 here; the
                        // new value is kept for later calls.
                        if (_mcPdfDefaultBrowserWidthPointsFactor == 0)
                            _mcPdfDefaultBrowserWidthPointsFactor = 1;
                        // Example: rect width 538 points divided by 28.34 is about 18.98, times
                        // 38.1 is about 723, times factor 1 gives a width of about 723. Any
                        // exception falls back to 0.
                        lIntelligentLargePdfOption = DataTypeFunctions.glCInt( (decimal)oDoc.Rect.Width / Cm2PointsFactor * Points2PixelFactor * _mcPdfDefaultBrowserWidthPointsFactor);

                    }
                    catch
                    {
                        lIntelligentLargePdfOption = 0;
                    }
                }

                // For smart reports the stored flag alone decides; otherwise HTML backgrounds are
                // hidden only when a background file is waiting to be overlaid.
                if (_mlSmartReportID > 0) // Report Writer Hintergrundfarben ausblenden, wenn angesetzt
                {
                    oDoc.HtmlOptions.HideBackground = _mbSmartReportNoBackgroundColors;
                }
                else
                {
                    // Falls ein Hintergrundbild vorhanden ist, dann auch ale Hintergrunddarstellung ausblenden
                    if (string.IsNullOrEmpty(_msImagePath) == false || string.IsNullOrEmpty(_msImagePathFirst) == false)
                        oDoc.HtmlOptions.HideBackground = true;
                }


                // An empty author from DatabaseDesc is replaced by the fixed author text.
                string sAuthor = _msAuthor;
                if (string.IsNullOrEmpty(sAuthor))
                    sAuthor = "dorrador Business World (www.dorrador.com)";

                //Info über den Autor setzen
                lPageId = oDoc.AddObject("<< >>");

                // A new empty dictionary is created and referenced as the document's Info entry;
                // lPageId holds its object ID only until the render call below overwrites it.
                oDoc.SetInfo(-1, "/Info:Ref", lPageId.ToString());

                oDoc.SetInfo(lPageId, "/Author:Text", sAuthor);
                oDoc.SetInfo(lPageId, "/Creator:Text", "dorrador Business World (www.dorrador.com)");
                oDoc.SetInfo(lPageId, "/Producer:Text", "dorrador Business World (www.dorrador.com)");
                oDoc.SetInfo(lPageId, "/CreationDate:Text", DateTime.Now);

                //Add content
                // Bei langen Texten erst in eine Temporaere Datei schreiben
                if (sHTML.Len() > 500000 && _moDoc.HtmlOptions.Engine == EngineType.Chrome)
                {
                    // Only HTML longer than 500000 characters with the Chrome engine takes this
                    // path; shorter HTML or the default engine renders the string directly.
                    string sTempFileName;
                    string sTempPath = _msChromeTempFilePath;

                    if (string.IsNullOrEmpty(sTempPath))
                        sTempPath = Path.GetTempPath();

                    if (string.IsNullOrEmpty(sTempPath))
                    {
                        // If no temp folder is available at all, the content is replaced by a
                        // one-line notice page, so the caller still gets a document.
                        sHTML = "<html><head></head><body>Property \"PDFEngineChromeTempPath\" empty</body>";
                        lPageId = oDoc.AddImageHtml(sHTML, true, lIntelligentLargePdfOption, true);

                    }
                    else
                    {
                        sTempFileName = sTempPath;
                        if (StringFunctions.Right(sTempFileName, 1) != "\\") sTempFileName = sTempFileName + "\\";
                        // A GUID name keeps concurrent renders from sharing a file; a trailing
                        // backslash is added only when missing.
                        sTempFileName = sTempFileName + "abcpdf_" + System.Guid.NewGuid().ToString() + ".htm";

                        FileWriter w = FileSystem.CreateTextFileUnicode(sTempFileName, true);
                        w.Write(sHTML);
                        w.Close();

                        // The file is loaded through a file URL, so the path must be readable by
                        // the render engine.
                        lPageId = oDoc.AddImageUrl("file://" + sTempFileName, true, lIntelligentLargePdfOption, true);

                        try
                        {
                            // The temp file is removed right after rendering; a failed delete is
                            // ignored and leaves the file behind.
                            FileSystem.DeleteFile(sTempFileName, false);
                        }
                        catch { }

                    }

                }
                else
                    lPageId = oDoc.AddImageHtml(sHTML, true, lIntelligentLargePdfOption, true);

                // Each pass adds one page and continues the chained HTML on it, ending when
                // nothing is left to chain or when the page bound is hit; with the default bound a
                // document gets at most 2501 pages from one call.
                while (true)
                {
                    if (!oDoc.Chainable(lPageId) || lPageCounter == lMaxPages)
                    {
                        break;
                    }
                    else
                    {
                        oDoc.Page = oDoc.AddPage();
                        lPageCounter++;
                        lPageId = oDoc.AddImageToChain(lPageId);
                    }

                }

                // Every page of the Doc is flattened, including pages present before this call.
                int lPageCount = oDoc.PageCount;
                int i = 1;

                for (; i <= lPageCount; i++)
                {
                    oDoc.PageNumber = i;
                    oDoc.Flatten();
                }
                // Nun noch den Image von der Datei oben ueberdrucken.
                if (string.IsNullOrEmpty(_msImagePath) == false || string.IsNullOrEmpty(_msImagePathFirst) == false)
                {
                    // The background overlay runs only when a background path was stored; both
                    // paths are cleared at the end so a second call does not overlay again.
                    int i2;
                    int lFid = 0;
                    global::WebSupergoo.ABCpdf12.XImage oXImg = new global::WebSupergoo.ABCpdf12.XImage();
                    bool bIsEPS = false;
                    if (_msImagePath.Right(4).LCase() == ".eps")
                        bIsEPS = true;

                    // The rectangle is reset from the margin-bound content area to the full page
                    // size before images are placed.
                    oDoc.Rect.Top = 0;
                    oDoc.Rect.Left = 0;
                    oDoc.Rect.Width = glCm2Points(dPageWidthCM);
                    oDoc.Rect.Height = glCm2Points(dPageHeightCM);

                    int lMaxPageCount = oDoc.PageCount;
                    int l1stPageCount = 1;

                    // A distinct first-page image goes on page 1 in a new layer, and the regular
                    // background then starts at page 2. If the two paths are equal, page 1 gets
                    // the regular image.
                    if (string.IsNullOrEmpty(_msImagePathFirst) == false && _msImagePathFirst != _msImagePath)
                    {
                        oDoc.PageNumber = 1;
                        oDoc.Layer = oDoc.LayerCount + 1;
                        oXImg.SetFile(_msImagePathFirst);
                        lFid = oDoc.AddImageObject(oXImg, true);
                        l1stPageCount = 2;
                    }

                    if (string.IsNullOrEmpty(_msImagePath) == false)
                    {
                        // Example: 3 pages with a distinct first image, where page 1 gets the
                        // first image, page 2 loads the regular image and page 3 copies it by
                        // object ID. With an EPS file each page loads the file again instead.
                        for (i2 = l1stPageCount; i2 <= lMaxPageCount; i2++)
                        {
                            oDoc.PageNumber = i2;
                            oDoc.Layer = oDoc.LayerCount + 1;
                            // Always set image for first occurence or if EPS
                            if (i2 == l1stPageCount | bIsEPS == true)
                            {
                                oXImg.SetFile(_msImagePath);
                                lFid = oDoc.AddImageObject(oXImg, true);
                            }
                            else
                            {
                                // Copy to reduce final size
                                oDoc.AddImageCopy(lFid);
                            }
                        }
                    }

                    // Clearing here means the background files from SetPageSettingsStd serve
                    // exactly one bWriteHTML call.
                    _msImagePath = "";
                    _msImagePathFirst = "";
                    oXImg.Clear();
                }

                // Append Doc
                if (string.IsNullOrEmpty(_msAppendPDFPath) == false)
                {
                    // The appended PDF comes after the overlay step, so its pages get no
                    // background image.
                    global::WebSupergoo.ABCpdf12.Doc doc2 = new global::WebSupergoo.ABCpdf12.Doc();
                    doc2.Read(_msAppendPDFPath);
                    oDoc.Append(doc2);
                }

                // Size reduction is limited to the Chrome engine and to qualities 1 to 99; the
                // default of 101 skips it.
                if (_moDoc.HtmlOptions.Engine == EngineType.Chrome)
                {
                    int lImageQuality = _moDoc.HtmlOptions.ImageQuality;
                    if (lImageQuality > 0 && lImageQuality < 100)
                    {
                        var oOp = new global::WebSupergoo.ABCpdf12.Operations.ReduceSizeOperation(_moDoc);

                        //reduce the size of our color images
                        oOp.ColorImageQuality = lImageQuality;

                        //and also greyscale images
                        oOp.GrayImageQuality = lImageQuality;

                        //Remove any unused resources from the document.
                        oOp.Compact(true);
                    }
                }


                return true;
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bWriteHTML: " + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses only the print form's row.
        /// </summary>
        public bool bAddDocument(ClientInfo oClientInfo, int lPrintFormID)
        {
            return bAddDocument(oClientInfo, lPrintFormID, 0);
        }

        /// <summary>
        /// Reads the background, first-page background and append document IDs from tdPrintForms,
        /// or from tdSmartReports when a smart report ID is given, and stores their file paths.
        /// Stops and returns false at the first step that returns false.
        /// </summary>
        public bool bAddDocument(ClientInfo oClientInfo, int lPrintFormID, int lSmartReportID)
        {
            //Die DokumentenIDs aus dem Formular holen...
            int lDocId;
            bool bRet = true;

            string sTablename = "tdPrintForms";
            string sWhere = "FormID=" + lPrintFormID.ToString();
            // A non-zero smart report ID wins over the print form ID, whose value is then ignored.
            if (lSmartReportID != 0)
            {
                sTablename = "tdSmartReports";
                sWhere = "ReportID=" + lSmartReportID.ToString();
            }

            //Das Hintergrunddokument...
            lDocId = DataMethods.glGetDBValue(oClientInfo, "PDFBackgroundDoc", sTablename, sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // An ID of 0 means no document of that kind; the step is skipped and bRet stays
            // unchanged.
            if (lDocId != 0)
                bRet = bAddDocumentDoc(oClientInfo, lDocId);
            if (bRet == false)
                return false;

            //Das Hintergrunddokument für die erste Seite...
            lDocId = DataMethods.glGetDBValue(oClientInfo, "PDFBackgroundDocFirstPage", sTablename, sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lDocId != 0)
                bRet = bAddDocumentDocFirstPage(oClientInfo, lDocId);
            if (bRet == false)
                return false;

            //Das PDF zum Anhängen...
            lDocId = DataMethods.glGetDBValue(oClientInfo, "PDFAppendDoc", sTablename, sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lDocId != 0)
                bRet = bAddDocumentAppend(oClientInfo, lDocId);
            return bRet;
        }

        /// <summary>
        /// Fügt ein Dokument (Bild, PDF, usw.) aus der Datenbank als Hintergrund ein
        /// </summary>
        public bool bAddDocumentDoc(ClientInfo oClientInfo, int lDocumentID)
        {
            // A document without a path counts as success and leaves the stored background
            // unchanged.
            string sDocPath = DocDocumentsT.gsGetDocumentPath(oClientInfo, lDocumentID);
            if (string.IsNullOrEmpty(sDocPath))
                return true;
            // The stored relative path has forward slashes turned into backslashes and is joined
            // to the client's document folder.
            sDocPath = oClientInfo.sDocPath + "\\" + StringFunctions.Replace(sDocPath, "/", @"\", true);
            return bAddDocumentImage(oClientInfo, sDocPath);
        }

        /// <summary>
        /// Fügt ein Dokument (Bild, PDF, usw.) aus der Datenbank als Hintergrund für die erste Seite ein
        /// </summary>
        public bool bAddDocumentDocFirstPage(ClientInfo oClientInfo, int lDocumentID)
        {
            string sDocPath = DocDocumentsT.gsGetDocumentPath(oClientInfo, lDocumentID);
            if (string.IsNullOrEmpty(sDocPath))
                return true;
            sDocPath = oClientInfo.sDocPath + "\\" + StringFunctions.Replace(sDocPath, "/", @"\", true);
            return bAddDocumentImageFirstPage(oClientInfo, sDocPath);
        }

        /// <summary>
        /// Fügt ein Dokument (Bild, PDF, usw.) aus der Datenbank als Hintergrund ein
        /// </summary>
        public bool bAddDocumentImage(ClientInfo oClientInfo, string sDocFilePath)
        {
            // Document wird spätestenes beim rendern eingelesen
            this._msImagePath = sDocFilePath;
            // Only stores the path; no file check happens here, and a later call replaces the
            // value, so only the last path stored before bWriteHTML is used.
            return true;
        }

        /// <summary>
        /// Fügt ein Dokument (Bild, PDF, usw.) aus der Datenbank als Hintergrund für die erste Seite ein
        /// </summary>
        public bool bAddDocumentImageFirstPage(ClientInfo oClientInfo, string sDocFilePath)
        {
            // Document wird spätestenes beim rendern eingelesen
            this._msImagePathFirst = sDocFilePath;
            // Same as bAddDocumentImage, but for the first-page background.
            return true;
        }

        /// <summary>
        /// Fügt ein Dokument (Bild, PDF, usw.) aus der Datenbank zum Anfügen ein
        /// </summary>
        public bool bAddDocumentAppend(ClientInfo oClientInfo, int lDocumentID)
        {
            string sDocPath = DocDocumentsT.gsGetDocumentPath(oClientInfo, lDocumentID);
            if (string.IsNullOrEmpty(sDocPath))
                return true;
            sDocPath = oClientInfo.sDocPath + "\\" + StringFunctions.Replace(sDocPath, "/", @"\", true);
            return bAddDocumentAppend(oClientInfo, sDocPath);
        }

        /// <summary>
        /// Fügt ein Dokument (Bild, PDF, usw.) aus der Datenbank zum Anfügen ein
        /// </summary>
        public bool bAddDocumentAppend(ClientInfo oClientInfo, string sDocFilePath)
        {
            // Document wird spätestenes beim rendern eingelesen
            this._msAppendPDFPath = sDocFilePath;
            // Only stores the path; bWriteHTML reads the file when it runs.
            return true;
        }

        /// <summary>
        /// Shortcut that treats PDF/A conformity errors as failure.
        /// </summary>
        public bool bSaveToFile(string sPath)
        {
            return bSaveToFile(sPath, false);
        }

        /// <summary>
        /// Writes _moDoc to sPath, plain or through the PDF/A conformity pass. With bIgnoreErrors
        /// false, reported conformity errors make it return false, but only after the file has been
        /// written.
        /// </summary>
        public bool bSaveToFile(string sPath, bool bIgnoreErrors)
        {
            try
            {

                // Repeated here because bNoLinearize can be set after SetPageSettingsStd.
                if (bNoLinearize) _moDoc.SaveOptions.Linearize = false;


                if (bUsePDFA)
                {
                    var oPdfConformityOperation = new global::WebSupergoo.ABCpdf12.Operations.PdfConformityOperation();

                    bool bSetMetaInfos = false;

                    // Only levels 6, 7 and 8 trigger the metadata step after the conformity save.
                    switch (lPDFAVersion)
                    {
                        case 0:
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA1A;
                            break;
                        case 6:
                            bSetMetaInfos = true;
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA3A;
                            break;
                        case 7:
                            bSetMetaInfos = true;
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA3B;
                            break;
                        case 8:
                            bSetMetaInfos = true;
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA3U;
                            break;

                        default:
                            // Any other level is cast directly to the enum; a value with no
                            // matching member reaches the conformity operation as it is.
                            oPdfConformityOperation.Conformance = (global::WebSupergoo.ABCpdf12.Operations.PdfConformance)lPDFAVersion;
                            break;
                    }

                    //execute the conformance check here
                    oPdfConformityOperation.Save(_moDoc, sPath);

                    // The metadata is changed on _moDoc and the file at sPath is written a second
                    // time, replacing the conformity output.
                    if (bSetMetaInfos)
                    {

                        // With a schema from AddZUGFeRDContent the full invoice extension replaces
                        // the XMP; otherwise only the declared PDF/A part is switched from 2 to 3
                        // in the existing XMP.
                        if (_mlSchemaID > 0)
                        {
                            mAddMetaData();
                            _moDoc.Save(sPath);
                        }
                        else
                        {
                            // If there is no metadata stream or it cannot be decompressed, no
                            // second save happens and the conformity output stays as written.
                            global::WebSupergoo.ABCpdf12.Objects.Catalog lCatalog = _moDoc.ObjectSoup.Catalog;

                            var sStream = lCatalog.ResolveObj(lCatalog.Atom.GetItem("Metadata")) as WebSupergoo.ABCpdf12.Objects.StreamObject;
                            if (sStream != null)
                            {
                                if (sStream.Decompress())
                                {
                                    string metadata = sStream.GetText();
                                    metadata = metadata.Replace("pdfaid:part=\"2\"", "pdfaid:part=\"3\"");
                                    sStream.SetText(metadata);
                                    _moDoc.Save(sPath);
                                }
                            }

                        }
                    }

                    // All errors are joined with line breaks into one event-log entry.
                    if (!bIgnoreErrors)
                    {
                        //if we found any errors then display them here
                        if (oPdfConformityOperation.Errors.Count > 0)
                        {
                            string sErrorMessage = "";

                            for (int lError = 0; lError <= oPdfConformityOperation.Errors.Count - 1; lError++)
                                sErrorMessage += oPdfConformityOperation.Errors[lError] + StringFunctions.vbCrLf();
                            System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.oPDFStream.PDFA: " + sErrorMessage);

                            return false;
                        }
                    }

                    return true;

                }
                else
                {
                    // Plain save with no conformity handling.
                    _moDoc.Save(sPath);
                    return true;
                }
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bSaveToFile: " + Ex.Message + StringFunctions.vbCrLf() + StringFunctions.vbCrLf() + "Path: " + sPath);
                return false;
            }
        }

        /// <summary>
        /// Schreibt das PDF Dokument als stream
        /// </summary>
        public byte[] oPDFStream()
        {

            // Returns the PDF bytes of _moDoc, produced like bSaveToFile but in memory, or null on
            // any failure.
            try
            {

                // Same late linearize check as in bSaveToFile.
                if (bNoLinearize) _moDoc.SaveOptions.Linearize = false;

                if (bUsePDFA)
                {
                    var oPdfConformityOperation = new global::WebSupergoo.ABCpdf12.Operations.PdfConformityOperation();

                    bool bSetMetaInfos = false;

                    switch (lPDFAVersion)
                    {
                        case 0:
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA1A;
                            break;
                        case 6:
                            bSetMetaInfos = true;
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA3A;
                            break;
                        case 7:
                            bSetMetaInfos = true;
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA3B;
                            break;
                        case 8:
                            bSetMetaInfos = true;
                            oPdfConformityOperation.Conformance = WebSupergoo.ABCpdf12.Operations.PdfConformance.PdfA3U;
                            break;

                        default:
                            oPdfConformityOperation.Conformance = (global::WebSupergoo.ABCpdf12.Operations.PdfConformance)lPDFAVersion;
                            break;
                    }


                    try
                    {
                        // Conformity output is taken first; for levels 6 to 8 it is replaced below
                        // by the bytes of _moDoc after its metadata is changed.
                        byte[] oDataOut = oPdfConformityOperation.GetData(_moDoc);

                        // Mirrors the metadata branch of bSaveToFile, but the result is read with
                        // GetData instead of a second save.
                        if (bSetMetaInfos)
                        {

                            if (_mlSchemaID > 0)
                            {
                                mAddMetaData();
                            }
                            else
                            {

                                global::WebSupergoo.ABCpdf12.Objects.Catalog lCatalog = _moDoc.ObjectSoup.Catalog;

                                var sStream = lCatalog.ResolveObj(lCatalog.Atom.GetItem("Metadata")) as WebSupergoo.ABCpdf12.Objects.StreamObject;
                                if (sStream.Decompress())
                                {
                                    string metadata = sStream.GetText();
                                    metadata = metadata.Replace("pdfaid:part=\"2\"", "pdfaid:part=\"3\"");
                                    sStream.SetText(metadata);
                                }
                            }

                            // Returns the bytes of _moDoc itself, not of the conformity output.
                            oDataOut = _moDoc.GetData();
                        }

                        return oDataOut;
                    }
                    catch (Exception Ex)
                    {

                        System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.oPDFStream: " + Ex.Message);

                        if (oPdfConformityOperation != null && oPdfConformityOperation.Errors.Count > 0)
                        {
                            string sErrorMessage = "";

                            // At most 31 errors, indices 0 to 30, are logged. Example: 50 errors
                            // give 31 lines.
                            for (int lError = 0; lError <= Math.Min(oPdfConformityOperation.Errors.Count - 1, 30); lError++)
                                sErrorMessage += oPdfConformityOperation.Errors[lError] + StringFunctions.vbCrLf();
                            System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.oPDFStream.PDFA: " + sErrorMessage);

                        }

                        return null;
                    }

                }

                // Non-PDF/A path.
                return _moDoc.GetData();

            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.oPDFStream: " + Ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Embeds the named font with the Western language type; exceptions are not caught here and
        /// reach the caller.
        /// </summary>
        public bool gbEmbedFont(string sFontName)
        {
            _moDoc.EmbedFont(sFontName, global::WebSupergoo.ABCpdf12.LanguageType.Western, false, true, true);
            return true;
        }

        /// <summary>
        /// Picks the XMP extension resource from lSchemaID: 5 and 2 each have their own resource,
        /// 3, 4, 6 and 7 share one, and every other value, including 0, uses the default one.
        /// </summary>
        private string mGetZUGFeRDextension()
        {
            string sContent;

            switch (lSchemaID)
            {
                case 5: // XRECHNUNG
                    sContent = Sys.Print.PdfDocument.My_Project.Resource.xrechnung_extension_v1p2;
                    break;
                case 2: // ZUGFeRD 2.2
                    sContent = Sys.Print.PdfDocument.My_Project.Resource.ZUGFeRD_extension_v2;
                    break;
                case 3: // FACTUR_X_BASIC
                case 4: 
                case 6: 
                case 7: 

                    sContent = Sys.Print.PdfDocument.My_Project.Resource.factur_x_extension_v1;
                    break;
                    default: // ZUGFeRD 1.0
                    sContent = Sys.Print.PdfDocument.My_Project.Resource.ZUGFeRD_extension;
                    break;
            }

            return sContent;
        }

        /// <summary>
        /// Replaces the catalog's whole XMP metadata with the extension chosen by
        /// mGetZUGFeRDextension, creating and linking a metadata stream when the catalog has none,
        /// then compresses it.
        /// </summary>
        private void mAddMetaData()
        {
            string sContent = mGetZUGFeRDextension();

            global::WebSupergoo.ABCpdf12.Objects.Catalog lCatalog = _moDoc.ObjectSoup.Catalog;

            var cdicCatalog = (WebSupergoo.ABCpdf12.Atoms.DictAtom)lCatalog.Atom;
            var sMetadataStream = lCatalog.ResolveObj(lCatalog.Atom.GetItem("Metadata")) as WebSupergoo.ABCpdf12.Objects.StreamObject;
            // A missing or non-stream Metadata entry gets a new stream that is then added to the
            // catalog under Metadata.
            if (sMetadataStream == null)
            {
                sMetadataStream = new WebSupergoo.ABCpdf12.Objects.StreamObject(_moDoc.ObjectSoup);
                var mdRef = new WebSupergoo.ABCpdf12.Atoms.RefAtom(sMetadataStream);
                cdicCatalog.Add("Metadata", mdRef);
            }

            // Any existing XMP text is overwritten, not merged.
            sMetadataStream.SetText(sContent);
            sMetadataStream.Compress();
        }

        /// <summary>
        /// Sets the font flags used by later HTML renders on _moDoc; it must run before bWriteHTML
        /// to matter, and it always returns true.
        /// </summary>
        public bool gbEmbedSystemFonts(ClientInfo oClientinfo)
        {
            // Schriftarten einbinden
            // ----------------------
            _moDoc.HtmlOptions.FontEmbed = true;
            // Nur die zu ersetzenden Zeichen einbinden
            _moDoc.HtmlOptions.FontSubstitute = false;
            // Schutz einbinden // Funktioniert aber anscheinend nicht ganz
            _moDoc.HtmlOptions.FontProtection = false;
            return true;
        }

        /// <summary>
        /// Estimates rendered height in centimetres by rendering the HTML inside a table of the
        /// given width onto 10-point-high pages and counting how many pages the chain needs.
        /// </summary>
        public double gdGetHTMLHeight(string sHTML, decimal dCellWidthCM = 17m)
        {
            global::WebSupergoo.ABCpdf12.Doc oDoc = new global::WebSupergoo.ABCpdf12.Doc();

            // The HTML is wrapped in a zero-margin table whose width is dCellWidthCM in cm, with
            // the content in the second row.
            int lPageId;

            //Add content
            string sHTML2 = "<html>" +
                "<body LEFTMARGIN='0' TOPMARGIN='0' MARGIN=0>" +
                "<table 1border style='width:" + dCellWidthCM.ToString() + "cm;margin:0' CELLSPACING=0 CELLPADDING=0>" +
                  "<TR><TD>dummy</TD></TR>" +
                  "<TR><TD id='tdCalc' >" + sHTML + "</TD></TR>" +
                "</TABLE></body></html>";

            try
            {
                // Seitengroesse vorerst auf 600 setzen
                oDoc.MediaBox.String = "0 0 595 10";
                // The content rectangle equals the 595 x 10 point media box.
                oDoc.Rect.String = oDoc.MediaBox.String;
                oDoc.MediaBox.Inset(0, 0);
                lPageId = _moDoc.AddImageHtml(sHTML2, true, 1000, false);
                lPageId = oDoc.AddImageHtml(sHTML2, true, 1000, true);
                // One page per chain step; each page gets a frame drawn by FrameRect.
                while (true)
                {
                    oDoc.FrameRect();
                    if (!oDoc.Chainable(lPageId)) break;
                    oDoc.Page = oDoc.AddPage();
                    lPageId = oDoc.AddImageToChain(lPageId);

                }

                // Letzter Elementbereich....   -3 Zeilen um kleinste Fehler zu vermeiden
                // Ergebnis * 0,37 = Höhe in Zentimeter
                double lHeight = (oDoc.PageCount - 3);
                // Pages beyond 3 are scaled by 0.37. Example: 20 pages give 17 x 0.37, which is
                // 6.29; 3 pages or fewer give 0.
                if (lHeight < 0) lHeight = 0;
                return lHeight * 0.37;

            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.gdGetHTMLHeight: " + Ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Byte-array overload, the same as bSetPDFStream.
        /// </summary>
        public bool bRead(Byte[] oData)
        {
            return bSetPDFStream(oData);
        }

        /// <summary>
        /// Loads a PDF from bytes into _moDoc; returns false and logs when the read throws.
        /// </summary>
        public bool bSetPDFStream(byte[] oPDFStream)
        {
            bool bRet = false;
            try
            {
                _moDoc.Read(oPDFStream);
                bRet = true;
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bSetPDFStream: " + Ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Loads a PDF file into _moDoc; returns false and logs when the read throws.
        /// </summary>
        public bool bRead(string sPath)
        {
            bool bRet = false;
            try
            {
                _moDoc.Read(sPath);
                bRet = true;
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bRead: " + Ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Calls the ref overload and discards the stream name.
        /// </summary>
        public string sGetZUGFeRDContent()
        {
            string sDummy = null;
            return sGetZUGFeRDContent(ref sDummy);
        }

        /// <summary>
        /// Reads the embedded invoice content through a NameTree built on _moDoc; sStreamName
        /// receives what that call assigns.
        /// </summary>
        public string sGetZUGFeRDContent(ref string sStreamName)
        {
            var abcTree = new NameTree(_moDoc);
            return abcTree.ZUGFeRDContent(ref sStreamName);
        }

        /// <summary>
        /// Embeds invoice XML under a name chosen from the schema and records the schema, so a
        /// later PDF/A-3 save writes the matching XMP extension.
        /// </summary>
        public void AddZUGFeRDContent(string sZUGFeRDContent, int lSchema)
        {
            // Stored before embedding, so even if EmbedFile throws, the schema still affects later
            // saves.
            _mlSchemaID = lSchema;

            string sFilename;

            // Schemas not listed, including the XRechnung value, fall back to the same name as
            // ZUGFeRD 1.0.
            switch (lSchema)
            {
                case (int)DocDocumentsT.wfEnumZUGFeRD.ZUGFeRD_1_0:
                    sFilename = "ZUGFeRD-invoice.xml";
                    break;
                case (int)DocDocumentsT.wfEnumZUGFeRD.ZUGFeRD_2_2_Extended:
                    sFilename = "zugferd-invoice.xml";
                    break;
                case (int)DocDocumentsT.wfEnumZUGFeRD.FACTUR_X_MINIMUM:
                case (int)DocDocumentsT.wfEnumZUGFeRD.FACTUR_X_BASIC_WL:
                case (int)DocDocumentsT.wfEnumZUGFeRD.FACTUR_X_BASIC:
                case (int)DocDocumentsT.wfEnumZUGFeRD.FACTUR_X_EN16931:
                case (int)DocDocumentsT.wfEnumZUGFeRD.FACTUR_X_EXTENDED:
                    sFilename = "factur-x.xml";
                    break;

                default:
                    sFilename = "ZUGFeRD-invoice.xml";
                    break;

            }

            var abcTree = new NameTree(_moDoc);
            abcTree.EmbedFile(sFilename, sZUGFeRDContent, lSchema);
        }


        /// <summary>
        /// Embeds a file from disk for the given schema, but unlike AddZUGFeRDContent it does not
        /// set _mlSchemaID.
        /// </summary>
        public void AddZUGFeRDFile(string sFilePath, int lSchema)
        {
            var abcTree = new NameTree(_moDoc);
            abcTree.EmbedFile(sFilePath, lSchema);
        }


        /// <summary>
        /// Wirft eine Datei ins Dokument als Anhang (Name ist "ZUGFeRD-invoice.xml")
        /// </summary>
        public void AddZUGFeRDContent(string sZUGFeRDContent)
        {
            // Does not set _mlSchemaID, so PDF/A-3 saves afterwards only patch the part number in
            // the existing XMP.
            var abcTree = new NameTree(_moDoc);
            abcTree.EmbedFile("ZUGFeRD-invoice.xml", sZUGFeRDContent);
        }


        /// <summary>
        /// im Hauptdokument anhängen. Key muss angegeben werden -> "zugferd-invoice.xml", "factur-x.xml", "xrechnung.xml"
        /// </summary>
        public void AddZUGFeRDFile(string sFilePath)
        {
            // Embedding is fully left to NameTree; no schema is recorded here.
            var abcTree = new NameTree(_moDoc);
            abcTree.EmbedFile(sFilePath);
        }


        /// <summary>
        /// Embeds arbitrary bytes under sKey with the given content type through NameTree.
        /// </summary>
        public void AddAttachement(string sKey, byte[] oContent, string sContentType)
        {
            var abcTree = new NameTree(_moDoc);
            abcTree.EmbedFile(sKey, oContent, sContentType);
        }

        /// <summary>
        /// Sets one info entry on _moDoc; returns false and logs when SetInfo throws.
        /// </summary>
        private bool bSetInfo(int lId, string sType, string sInfo)
        {
            bool bRet = false;
            try
            {
                _moDoc.SetInfo(lId, sType, sInfo);
                bRet = true;
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bRead: " + Ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Object IDs outside 0 to ObjectSoup.Count - 1 return an empty string instead of querying
        /// the Doc.
        /// </summary>
        private string sGetInfo(int lId, string sType)
        {
            if (lId > -1 && lId < _moDoc.ObjectSoup.Count)
                return _moDoc.GetInfo(lId, sType);
            else
                return string.Empty;
        }

        /// <summary>
        /// Stream overload with the same read-and-log pattern as the other bRead methods.
        /// </summary>
        public bool bRead(Stream oStream)
        {
            bool bRet = false;
            try
            {
                _moDoc.Read(oStream);
                bRet = true;
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bRead: " + Ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Replaces the wrapped Doc with the given object; a non-Doc object fails the cast, so the
        /// method logs, returns false and leaves _moDoc as it was.
        /// </summary>
        public bool bSetABCPDF(object oDoc)
        {
            bool bRet = false;
            try
            {
                // A null argument passes the cast and leaves _moDoc null, which Append then
                // handles by adopting the next document.
                _moDoc = (global::WebSupergoo.ABCpdf12.Doc)oDoc; ;
                bRet = true;
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.bSetABCPDF: " + Ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Returns the live Doc, so changes made by the caller act on this instance.
        /// </summary>
        public object oGetABCPDF()
        {
            return _moDoc;
        }

        /// <summary>
        /// Appends the other instance's pages to _moDoc; errors are only logged.
        /// </summary>
        public void Append(PDFDocument oNewDoc)
        {
            try
            {
                // When _moDoc is null, the other instance's Doc object is taken over, so both
                // instances then share it.
                if (_moDoc == null)
                    _moDoc = (global::WebSupergoo.ABCpdf12.Doc)oNewDoc.oGetABCPDF();
                else
                    _moDoc.Append((global::WebSupergoo.ABCpdf12.Doc)oNewDoc.oGetABCPDF());
            }
            catch (Exception Ex)
            {
                System.Diagnostics.EventLog.WriteEntry("dorrador", "wfASPPDF.PDFDocument.Append: " + Ex.Message);
            }
        }

        /// <summary>
        /// Loads the stored owner password, decrypts it and applies it through sOwnerPassword,
        /// which re-applies all protection settings.
        /// </summary>
        public void SetDefaultOwnerPassword(ClientInfo oClientInfo)
        {
            // An empty property leaves the current owner password unchanged.
            string sProtectedPwd = GeneralProperties.gsGetGeneralProperty(oClientInfo, "ProtectedPDFPassword");
            if (sProtectedPwd.bIsNullOrEmpty())
                return;
            sProtectedPwd = XmlFunctions.gsXMLDecrypt(sProtectedPwd, "ProtectedPDFPwd");
            if (sProtectedPwd.bIsNotNullOrEmpty())
            {
                // Set only when decryption yields a non-empty value.
                this.sOwnerPassword = sProtectedPwd;
            }
        }
    }




}
