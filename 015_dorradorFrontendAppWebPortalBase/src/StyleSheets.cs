/*
 * Turns the portal's style tables into CSS text and writes it into the portal's CSS folder as
 * WPElements.css and WPPortal.css, then merges these with include files into Comp.css. Elements
 * become id rules, named formats become class rules, and default formats become tag rules. Device
 * variants of a format are wrapped in media queries taken from goGetDeviceDictionary. The general
 * property PortalHasCompressedCSS_ plus the portal id is shared state: each write method resets it
 * to "0" and gbCompressCSSFiles sets it to "1" or "2". Compression reads the files the write
 * methods produce, so it reflects them only when it runs after them.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.FileObjects;
using System.Threading;
using System.Text.RegularExpressions;
using dorrador.Sys.Xml;
using System.IO;
using DictionaryMain = dorrador.Sys.Main.Dictionary;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{

    // #case 107644 - 181624 - 108892: Stylesheets aus der Datenbank als css-Datei schreiben
    public class StyleSheets
    {

        // Elementstyles
        public static string gsGetElementStyle(ClientInfo oClientInfo, int lElementID)
        {
            // Builds one "#ElementName{ ... }" rule for an element. The opening brace is written
            // before it is known whether any declaration exists, so lbStyleExists decides at the
            // end whether the text or an empty string is returned.
            var loFS = new FastString();
            FastRecordset ofrs;
            bool lbStyleExists = false;
            string lsName = DataMethods.gsGetDBValue(oClientInfo, "ElementName", "tdWPElements", "ElementID=" + lElementID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Without a name no id selector can be formed, so the element contributes nothing.
            if (lsName.bIsNullOrEmpty())
                return "";

            loFS.bAppend("#" + lsName + "{" + StringFunctions.vbCrLf());
            // Only rows with SubName '*' are read. Each row becomes one declaration: for example,
            // StyleTag "color" and StyleContent "red" give "color:red;".
            ofrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "StyleTag, StyleContent", "tdWPElementStyles", "ElementID=" + lElementID.ToString() + " AND SubName='*'", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!ofrs.EOF)
            {
                lbStyleExists = true;
                // The tag WFBackgroundImage holds a file name, not a CSS value. It becomes a
                // background-image url under the image path of the portal that owns the element's
                // page, found through tdWPElements.PageID and then tdWPPages.PortalID.
                if (ofrs[0].sValue == "WFBackgroundImage")
                {
                    string lsPath;
                    int lelementPageID = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPElements", "ElementID=" + lElementID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    int lelementPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lelementPageID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    lsPath = UpdateTools.gsGetImageHTMLPath(oClientInfo, lelementPortalID) + "/";
                    loFS.bAppend("background-image:url('" + lsPath + ofrs[1].sValue + "');" + StringFunctions.vbCrLf());
                }
                else
                    loFS.bAppend(ofrs[0].sValue + ":" + ofrs[1].sValue + ";" + StringFunctions.vbCrLf());
                ofrs.MoveNext();
            }
            string lsStyleText;
            // Free-form StyleText is appended verbatim after the single declarations, so its
            // declarations come last within the rule.
            lsStyleText = DataMethods.gsGetDBValue(oClientInfo, "StyleText", "tdWPElements", "ElementID=" + lElementID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lsStyleText.bIsNotNullOrEmpty())
            {
                lbStyleExists = true;
                loFS.bAppend(lsStyleText + StringFunctions.vbCrLf());
            }

            loFS.bAppend("}" + StringFunctions.vbCrLf());

            // An element with neither style rows nor StyleText yields "" rather than an empty
            // "#Name{}" block.
            if (!lbStyleExists)
                return "";
            else
                return loFS.sString;
        }

        /// <summary>
        /// Concatenates the rules of every element on every page of the portal; elements without
        /// styles add nothing because gsGetElementStyle returns "" for them.
        /// </summary>
        public static string gsGetAllElementStyles(ClientInfo oClientInfo, int lPortalID)
        {
            var ofrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "e.ElementID ", "tdWPElements e " + " INNER JOIN tdWPPages p ON p.PageID=e.PageID ", "p.PortalID=" + lPortalID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var loFS = new FastString();
            while (!ofrs.EOF)
            {
                loFS.bAppend(gsGetElementStyle(oClientInfo, ofrs[0].lValue));
                ofrs.MoveNext();
            }

            return loFS.sString;
        }

        /// <summary>
        /// Writes the portal's element rules to WPElements.css in its CSS folder and records
        /// failures in oClientInfo.oErrors; returns true only when the file was written.
        /// </summary>
        public static bool gbWriteElementsStylesheetFile(ClientInfo oClientInfo, int lPortalID)
        {
            string lsCSSFolder = UpdateTools.gsGetCSSFilePath(oClientInfo, lPortalID);
            if (lsCSSFolder.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(DictionaryMain.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Dokumentenverzeichnis"));
                return false;
            }

            Folder loFolder = FileSystem.CreateFolder(lsCSSFolder);
            if (loFolder == null)
            {
                oClientInfo.oErrors.bAdd(DictionaryMain.gsTranslate(oClientInfo, "Fehler beim Anlegen des CSS-Verzeichnis"));
                return false;
            }

            // The compressed-CSS flag is reset to "0" before writing, so a previously built
            // Comp.css is marked as outdated once the element file changes.
            gbResetCompressCSSFile(oClientInfo, lPortalID);

            // --- Datei schreiben ---
            // Versuch mehrfach bis zur erfolgreichen Speicherung.
            FileWriter loFile;
            string name;
            name = StyleSheets.gsGetAllElementStyles(oClientInfo, lPortalID);
            // An empty result is replaced by a single space, so the file is still created and any
            // older content is overwritten.
            if (name.bIsNullOrEmpty())
                name = " ";
            string lsFilePath;
            lsFilePath = lsCSSFolder + "\\WPElements.css";
            // Up to ten attempts 200 ms apart, about two seconds in all. Exceptions from
            // CreateTextFile or Write are swallowed, so a file held elsewhere just leads to the
            // next attempt.
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    loFile = FileSystem.CreateTextFile(lsFilePath, true);
                    if (loFile != null)
                    {
                        loFile.Write(name);
                        loFile.Close();
                        return true;
                    }
                }
                catch { }
                Thread.Sleep(200);
            }

            // Reached only after all ten attempts have failed.
            oClientInfo.oErrors.bAdd(DictionaryMain.gsTranslate(oClientInfo, "Fehler beim Anlegen der CSS-Datei"));
            return false;
        }

        /// <summary>
        /// Liefert den CSS-Style zu einem Format inkl der Eigenschaften.
        /// </summary>
        public static string gsGetFormatStyle(ClientInfo oClientInfo, int lFormatID, bool bName, Dictionary<string, string> dictionaryDeviceMediaTags)
        {
            // Builds the CSS rule for one format. With bName the selector is ".FormatName";
            // without it only " { ... }" is produced and the caller writes the selector before it.
            // Returns "" when the format has no style rows and no StyleText, or when it belongs to
            // a device not assigned to its portal.
            var loFS = new FastString();

            // PortalDeviceName
            string lsDeviceName;
            FastRecordset ofrs;
            bool lbStyleExists = false;
            string lsStyleText;
            bool lbIsDevice = false;

            lsDeviceName = DataMethods.gsGetDBValue(oClientInfo, "DeviceName", "tdWPFormats", "FormatID=" + lFormatID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A format with a DeviceName is a device-specific variant. It is suppressed when
            // tdWPPortalDevices has no row for that device in the format's portal; this check
            // ignores Inactive, unlike goGetDeviceDictionary.
            if (!String.IsNullOrEmpty(lsDeviceName))
            {
                int portalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPFormats", "FormatID=" + lFormatID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!DataMethods.gbDBExists(oClientInfo, "*", "tdWPPortalDevices", "PortalID=" + portalID.ToString() + " AND DeviceName=" + lsDeviceName.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    return String.Empty;
            }

            if (bName)
            {
                string lsName;
                lsName = DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + lFormatID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lsName.bIsNullOrEmpty())
                    return "";


                // The @media wrapper is opened only inside the bName branch, so with bName false
                // the dictionary has no effect and callers wrap the result themselves. A device
                // missing from the dictionary gets its rule written unwrapped.
                if (!String.IsNullOrEmpty(lsDeviceName))
                {
                    if (dictionaryDeviceMediaTags != null)
                        if (dictionaryDeviceMediaTags.ContainsKey(lsDeviceName))
                        {
                            // For a device mapped to "@media screen and (max-width: 600px) " and a
                            // format "Title", the result is: that query, a line "{", ".Title {",
                            // the declarations, "}" for the rule and "}" closing the media block.
                            loFS.bAppend(dictionaryDeviceMediaTags[lsDeviceName] + StringFunctions.vbCrLf());
                            loFS.bAppend("{" + StringFunctions.vbCrLf());
                            lbIsDevice = true;
                        }
                }

                loFS.bAppend("." + lsName);
            }

            loFS.bAppend(" {" + StringFunctions.vbCrLf());

            ofrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "StyleTag, StyleContent", "tdWPFormatStyles", "FormatID=" + lFormatID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!ofrs.EOF)
            {
                lbStyleExists = true;

                // Same WFBackgroundImage handling as for elements, but the image path comes from
                // the format's own PortalID.
                if (ofrs[0].sValue == "WFBackgroundImage")
                {
                    string lsPath;
                    int lportalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPFormats", "FormatID=" + lFormatID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    lsPath = UpdateTools.gsGetImageHTMLPath(oClientInfo, lportalID) + "/";
                    loFS.bAppend("background-image:url('" + lsPath + ofrs[1].sValue + "');" + StringFunctions.vbCrLf());
                }
                else
                    loFS.bAppend(ofrs[0].sValue + ":" + ofrs[1].sValue + ";" + StringFunctions.vbCrLf());

                ofrs.MoveNext();
            }

            lsStyleText = DataMethods.gsGetDBValue(oClientInfo, "StyleText", "tdWPFormats", "FormatID=" + lFormatID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lsStyleText.bIsNotNullOrEmpty())
            {
                lbStyleExists = true;
                loFS.bAppend(lsStyleText + StringFunctions.vbCrLf());
            }

            // Closes the @media block opened above. The brace after it closes the rule itself and
            // is followed by a blank line.
            if (lbIsDevice)
                loFS.bAppend("}" + StringFunctions.vbCrLf());

            loFS.bAppend("}" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());

            if (!lbStyleExists)
                return "";
            else
                return loFS.sString;
        }

        public static string gsGetFormatStyle(ClientInfo oClientInfo, int lFormatID, bool bName)
        {
            return StyleSheets.gsGetFormatStyle(oClientInfo, lFormatID, bName, null);
        }

        /// <summary>
        /// Liefert die Stylesheets zu den vordefinierten Formaten, die einzelnen Elementen zugeordnet sind.
        /// </summary>
        public static string gsGetAllDefaultStyles(ClientInfo oClientInfo, int lPortalID)
        {
            // Produces tag rules for the portal's default formats. It first handles formats mapped
            // straight to an HTML tag (OrigFormatID=0), then formats that apply inside another
            // format (OrigFormatID<>0). Each is followed by its device variants wrapped in media
            // queries.
            var ofrsAll = DataMethods.gfrsGetFastRecordset(oClientInfo, "HTMLTag,PseudoClass,FormatID", "tdWPDefaultFormats", "PortalID=" + lPortalID.ToString() + " AND OrigFormatID=0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var loFS = new FastString();

            string lsFStyle;

            // Null when the portal has no active devices; the first device loop is then skipped
            // and the second finds no keys.
            var dictionaryDevices = StyleSheets.goGetDeviceDictionary(oClientInfo, lPortalID);

            // Formate zu den StandardTags anhängen
            while (!ofrsAll.EOF)
            {
                // bName is false, so the selector is HTMLTag plus PseudoClass: for example, "a"
                // and ":hover" give "a:hover {".
                lsFStyle = StyleSheets.gsGetFormatStyle(oClientInfo, ofrsAll[2].lValue, false);
                if (!String.IsNullOrEmpty(lsFStyle))
                {
                    loFS.bAppend(ofrsAll[0].sValue + ofrsAll[1].sValue);
                    loFS.bAppend(lsFStyle);
                }

                // Wiederhole den Schritt mit den Formaten zu dieser Format-Gruppe, aber für andere Umgebungen.
                // Die Umgebung des StyleSheets wird anhand des neuen @media-Tags ermittelt.
                if(dictionaryDevices != null)
                {
                    FastRecordset ofrs;

                    // Formatnamen ermitteln
                    string lsFormatName = DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + ofrsAll[2].lValue.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // Device variants are the formats of this portal that share the FormatName and
                    // have a DeviceName. Ordering by FormatName and DeviceName fixes their output
                    // order.
                    ofrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "FormatID, FormatName, DeviceName", "tdWPFormats", "FormatName=" + lsFormatName.gs2Sql() + " AND PortalID= " + lPortalID.ToString() + " AND DeviceName IS NOT NULL", "", "FormatName, DeviceName", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string lsDeviceName;
                    while(!ofrs.EOF)
                    {
                        lsDeviceName = ofrs[2].sValue;

                        if(!String.IsNullOrEmpty(lsDeviceName))
                        {
                            if(dictionaryDevices.ContainsKey(lsDeviceName))
                            {
                                // Each variant is written as: media query, "{", the same tag
                                // selector, the variant's rule, then "}" and a blank line. The
                                // rule itself carries no wrapper because bName is false.
                                lsFStyle = StyleSheets.gsGetFormatStyle(oClientInfo, ofrs[0].lValue, false, dictionaryDevices);
                                loFS.bAppend(dictionaryDevices[lsDeviceName] + StringFunctions.vbCrLf());
                                loFS.bAppend("{" + StringFunctions.vbCrLf());
                                loFS.bAppend(ofrsAll[0].sValue + ofrsAll[1].sValue);
                                loFS.bAppend(lsFStyle);
                                loFS.bAppend("}" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
                            }
                        }

                        ofrs.MoveNext();
                    }
                }

                ofrsAll.MoveNext();
            }

            // The join supplies the original format's name (fo.FormatName via OrigFormatID), which
            // becomes the class prefix of the selector, while FormatID supplies the declarations.
            ofrsAll = DataMethods.gfrsGetFastRecordset(oClientInfo, "f.HTMLTag,f.PseudoClass,f.FormatID,fo.FormatName", "tdWPDefaultFormats f INNER JOIN tdWPFormats fo ON f.OrigFormatID=fo.FormatID ", "f.PortalID=" + lPortalID.ToString() + " AND f.OrigFormatID<>0", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string osHTMLTag;
            string osPseudo;
            int olFormatID;
            string sOrigName;

            FastRecordset oFormats;
            

            // Formate zu den vordefinierten Tags anhängen
            while (!ofrsAll.EOF)
            {
                osHTMLTag = ofrsAll[0].sValue;
                osPseudo = ofrsAll[1].sValue;
                olFormatID = ofrsAll[2].lValue;
                sOrigName = ofrsAll[3].sValue;

                // The device lookup below uses the name of the format given by FormatID, not the
                // name of the original format.
                string lsFormatName = DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + olFormatID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                StyleSheets.mAppendReplacementFormat(oClientInfo, osHTMLTag, osPseudo, olFormatID, sOrigName, dictionaryDevices, ref loFS);

                // Wiederhole den Schritt mit den Formaten zu dieser Format-Gruppe, aber für andere Umgebungen.
                // Die Umgebung des StyleSheets wird anhand des neuen @media-Tags ermittelt.
                oFormats = DataMethods.gfrsGetFastRecordset(oClientInfo, "FormatID, FormatName, DeviceName", "tdWPFormats", "FormatName=" + lsFormatName.gs2Sql() + " AND PortalID= " + lPortalID.ToString() + " AND DeviceName IS NOT NULL", "", "FormatName, DeviceName", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string lsDeviceName;
                while (!oFormats.EOF)
                {
                    lsDeviceName = oFormats[2].sValue;

                    if (!String.IsNullOrEmpty(lsDeviceName))
                    {
                        // The null check sits in this inner condition because this loop, unlike
                        // the first one, is not guarded by a dictionary check.
                        if (dictionaryDevices != null && dictionaryDevices.ContainsKey(lsDeviceName))
                        {
                            loFS.bAppend(dictionaryDevices[lsDeviceName] + StringFunctions.vbCrLf());
                            loFS.bAppend("{" + StringFunctions.vbCrLf());
                            StyleSheets.mAppendReplacementFormat(oClientInfo, osHTMLTag, osPseudo, oFormats[0].lValue, sOrigName, dictionaryDevices, ref loFS);
                            loFS.bAppend("}" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
                        }
                    }

                    oFormats.MoveNext();
                }

                ofrsAll.MoveNext();
            }

            return loFS.sString;
        }

        /// <summary>
        /// Appends ".OrigName tag:pseudo { ... }" for one format, so its styles apply only to that
        /// tag inside elements of the original class. Nothing is appended when the format yields no
        /// style.
        /// </summary>
        private static void mAppendReplacementFormat(ClientInfo oClientInfo, string sHTMLTag, string sPseudeClass, int lFormatID, string sFormatName, Dictionary<string, string> oDictDevcies, ref FastString osStyle)
        {
            string lsFStyle = StyleSheets.gsGetFormatStyle(oClientInfo, lFormatID, false, oDictDevcies);
            if (!String.IsNullOrEmpty(lsFStyle))
            {
                // A bare ":hover" with no tag attaches to the class itself, giving ".Box:hover"
                // instead of ".Box :hover". Otherwise, tag "a" with an empty pseudo-class gives
                // ".Box a".
                if (sHTMLTag.bIsNullOrEmpty() && sPseudeClass == ":hover") // Fall Hover in einer Umbendung ohne einen spezifischen Tag (z.B. einem Link).
                    osStyle.bAppend("." + sFormatName + sPseudeClass);
                else
                    osStyle.bAppend("." + sFormatName + " " + sHTMLTag + sPseudeClass);
                osStyle.bAppend(lsFStyle);
            }
        }

        /// <summary>
        /// Liefert die Stylesheetanweisungen zu allen Formaten einer Webseite.
        /// </summary>
        public static string gsGetAllFormatStyles(ClientInfo oClientInfo, int lPortalID)
        {
            // Each format of the portal becomes a ".FormatName" rule. Ordering by FormatName and
            // then DeviceName places device variants right after the formats that share their
            // name.
            var ofrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "FormatID", "tdWPFormats", "PortalID=" + lPortalID.ToString(), "", "FormatName, DeviceName", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            var loFS = new FastString();

            var dictionaryDevices = StyleSheets.goGetDeviceDictionary(oClientInfo, lPortalID);

            while (!ofrs.EOF)
            {
                loFS.bAppend(StyleSheets.gsGetFormatStyle(oClientInfo, ofrs[0].lValue, true, dictionaryDevices));
                ofrs.MoveNext();
            }

            return loFS.sString;
        }

        /// <summary>
        /// Erstellt ein Dictionary, in dem den PortalDevice-Namen die entsprechenden CSS Media Queries zugeordnet sind.
        /// Wird kein Tag angegeben, wird die passende Media Query gebildet.
        /// </summary>
        public static Dictionary<string, string> goGetDeviceDictionary(ClientInfo oClientInfo, int lPortalID)
        {
            // Maps each active device of the portal to its media query; returns null, not an empty
            // dictionary, when the query finds no rows.
            Dictionary<string, string> dictionaryDevices = null;
            FastRecordset ofrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "D.CustomMediaTag, D.MinWidth, D.MaxWidth, D.DeviceName", "tdWPDevices D INNER JOIN  tdWPPortalDevices PD ON PD.DeviceName = D.DeviceName", "PD.PortalID=" + lPortalID.ToString() + " AND PD.Inactive <> -1", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!ofrs.EOF)
            {
                dictionaryDevices = new Dictionary<string, string>();
                while (!ofrs.EOF)
                {
                    string m_sDeviceTag = ofrs[0].sValue;
                    // A custom tag is used as stored; otherwise a query is built from the widths.
                    // For example, MinWidth 768 and MaxWidth 1024 give "@media screen and
                    // (min-width: 768px) and (max-width: 1024px) ".
                    if (String.IsNullOrEmpty(m_sDeviceTag))
                    {
                        string m_sMinWidth = ofrs[1].sValue;
                        string m_sMaxWidth = ofrs[2].sValue;
                        if (!String.IsNullOrEmpty(m_sMinWidth) || !String.IsNullOrEmpty(m_sMaxWidth))
                        {
                            m_sDeviceTag = "@media screen ";
                            if (!String.IsNullOrEmpty(m_sMinWidth))
                                m_sDeviceTag += "and (min-width: " + m_sMinWidth + "px) ";
                            if (!String.IsNullOrEmpty(m_sMaxWidth))
                                m_sDeviceTag += "and (max-width: " + m_sMaxWidth + "px) ";
                        }
                    }

                    // Devices with no custom tag and no widths are left out, so their formats get
                    // no wrapper. Dictionary.Add throws an ArgumentException if the same
                    // DeviceName appears twice.
                    if(!String.IsNullOrEmpty(m_sDeviceTag))
                        dictionaryDevices.Add(ofrs[3].sValue, m_sDeviceTag);

                    ofrs.MoveNext();
                }
            }

            return dictionaryDevices;
        }

        /// <summary>
        /// Writes WPPortal.css from the format rules followed by the default-format rules, using
        /// the same flag reset and ten-attempt retry as gbWriteElementsStylesheetFile.
        /// </summary>
        public static bool gbWritePortalStylesheetFile(ClientInfo oClientInfo, int lPortalID)
        {
            string lsCSSFolder = UpdateTools.gsGetCSSFilePath(oClientInfo, lPortalID);
            if (lsCSSFolder.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(DictionaryMain.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Dokumentenverzeichnis"));
                return false;
            }

            Folder loFolder = FileSystem.CreateFolder(lsCSSFolder);
            if (loFolder == null)
            {
                oClientInfo.oErrors.bAdd(DictionaryMain.gsTranslate(oClientInfo, "Fehler beim Anlegen des CSS-Verzeichnis"));
                return false;
            }

            gbResetCompressCSSFile(oClientInfo, lPortalID);

            // --- Datei schreiben ---
            // Versuch mehrfach bis zur erfolgreichen Speicherung.
            FileWriter loFile;
            string name;
            name = StyleSheets.gsGetAllFormatStyles(oClientInfo, lPortalID);
            string name2;
            name2 = StyleSheets.gsGetAllDefaultStyles(oClientInfo, lPortalID);
            // The space placeholder is used only when both parts are empty; otherwise both strings
            // are written as they are, even if one of them is empty.
            if (name.bIsNullOrEmpty() && name2.bIsNullOrEmpty())
                name = " ";
            string lsFilePath;
            lsFilePath = lsCSSFolder + "\\WPPortal.css";
            for (int i = 1; i <= 10; i++)
            {
                try
                {
                    loFile = FileSystem.CreateTextFile(lsFilePath, true);
                    if (loFile != null)
                    {
                        loFile.Write(name);
                        loFile.Write(name2);
                        loFile.Close();
                        return true;
                    }
                }
                catch { }
                Thread.Sleep(200);
            }

            oClientInfo.oErrors.bAdd(DictionaryMain.gsTranslate(oClientInfo, "Fehler beim Anlegen der CSS-Datei"));
            return false;
        }

        public static bool gbResetCompressCSSFile(ClientInfo oClientInfo, int lPortalID)
        {
            // "0" marks the combined Comp.css as outdated, and gbCompressCSSFiles later sets "1"
            // or "2". This method returns true whatever gbSetGeneralProperty reports.
            GeneralProperties.gbSetGeneralProperty(oClientInfo, "PortalHasCompressedCSS_" + lPortalID.ToString(), "0");
            return true;
        }

        /// <summary>
        /// Vereint die einzelnen CSS-Dateien inkl. der im Portal gültigen Styles zu einer gemeinsamen Datei.
        /// </summary>
        public static bool gbCompressCSSFiles(ClientInfo oClientInfo, int lPortalID)
        {
            // Concatenates WPPortal.css, WPElements.css and the include files into one text,
            // applies the portal's regex replacements and writes Comp.css. The
            // PortalHasCompressedCSS_ property ends as "1" on success and "2" on error.
            string lsCSSFolder = UpdateTools.gsGetCSSFilePath(oClientInfo, lPortalID);
            FastString loNewFile = new FastString();
            bool lsCompressionError = false;
            FileReader loFile = null;

            DirectoryInfo di = new DirectoryInfo(lsCSSFolder);
            // A missing CSS folder counts as an error and skips all reading and writing, but the
            // property is still set to "2" at the end.
            lsCompressionError = !di.Exists;

            FileInfo fi;
            string lsFilePath;
            if (!lsCompressionError)
            {
                // fixe CSS Dateien lesen
                loFile = FileSystem.OpenTextFile(lsCSSFolder + "\\WPPortal.css");
                // A file that cannot be opened is skipped without an error; every file that is
                // read is followed by two line breaks.
                if (loFile != null)
                {
                    loNewFile.bAppend(loFile.ReadAll());
                    loNewFile.bAppend(StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
                    loFile.Close();
                }

                loFile = FileSystem.OpenTextFile(lsCSSFolder + "\\WPElements.css");
                if (loFile != null)
                {
                    loNewFile.bAppend(loFile.ReadAll());
                    loNewFile.bAppend(StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
                    loFile.Close();
                }

                // The TextContentLong values of texts whose names match 'StyleInclude_%' are file
                // names. These files are read from the img folder next to the CSS folder, and
                // names with no existing file are skipped.
                FastRecordset oPortalTexts = DataMethods.gfrsGetFastRecordset(oClientInfo, "TextContentLong", "tdWPPortalTexts", "PortalID=" + lPortalID.ToString() + " AND TextName like 'StyleInclude_%'", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Derives the image folder by replacing "\css" with "\img", so "...\portal\css"
                // becomes "...\portal\img"; every occurrence in the path is replaced.
                string lsCSSImagesFolder = lsCSSFolder.Replace("\\css", "\\img");
                while (!oPortalTexts.EOF)
                {
                    lsFilePath = lsCSSImagesFolder + "\\" + oPortalTexts[0].sValue;
                    fi = new FileInfo(lsFilePath);
                    if (fi.Exists)
                    {
                        loFile = FileSystem.OpenTextFile(lsFilePath);
                        if (loFile != null)
                        {
                            loNewFile.bAppend(loFile.ReadAll());
                            loNewFile.bAppend(StringFunctions.vbCrLf() + StringFunctions.vbCrLf());

                            loFile.Close();
                        }
                    }

                    oPortalTexts.MoveNext();
                }

                string sCSSContentToCompress = loNewFile.sString;

                // Replacements run in EntryID order, each Original used as a case-insensitive
                // regex pattern and Replacement as its substitution, so each entry works on the
                // output of the earlier ones.
                FastRecordset oReplacements = DataMethods.gfrsGetFastRecordset(oClientInfo, "Original,Replacement", "tdWPCompressReplacements", "PortalID=" + lPortalID.ToString(), string.Empty, "EntryID", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!oReplacements.EOF)
                {
                    sCSSContentToCompress = Regex.Replace(sCSSContentToCompress, oReplacements[0].sValue, oReplacements[1].sValue, RegexOptions.IgnoreCase);
                    oReplacements.MoveNext();
                }


                // Only CRLF pairs are removed before the emptiness test, so a WPPortal.css holding
                // just the " " placeholder still counts as content and Comp.css is written.
                lsCompressionError = String.IsNullOrEmpty(sCSSContentToCompress.Replace(StringFunctions.vbCrLf(), string.Empty));

                if (!lsCompressionError)
                {
                    // Zusammengefügten Code ohne Datenbankverweise als Comp.css schreiben.
                    string sFieldName = lsCSSFolder + "\\Comp.css";
                    // Comp.css is overwritten in a single attempt, without the retry loop the
                    // other writers use.
                    FileWriter loFileWriter = FileSystem.CreateTextFile(sFieldName, true);
                    loFileWriter.Write(sCSSContentToCompress);
                    loFileWriter.Close();
                }
            }

            // "1" means Comp.css was written; "2" means the folder was missing or there was
            // nothing to write. The method returns the result of gbSetGeneralProperty.
            string lsSettingValue = "1";
            if (lsCompressionError)
                lsSettingValue = "2";
            return GeneralProperties.gbSetGeneralProperty(oClientInfo, "PortalHasCompressedCSS_" + lPortalID.ToString(), lsSettingValue);
        }
    }
}
