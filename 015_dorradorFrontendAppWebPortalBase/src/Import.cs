/*
 * Imports webportal content from XML into the client database. It can import a whole portal with
 * its texts, devices, formats, default formats and pages, or single pages, elements and shared
 * texts, and it also unpacks zip archives of images and frameworks. Each imported page, element,
 * format and text gets a fresh record ID, and the pair of source and new ID goes into
 * tdWPImportIDs. mlGetNewID reads those pairs back to rewrite references that still hold source
 * IDs. A full portal import keeps an import session open in the client value
 * WebportalImportSessionID so pairs are tagged and looked up per run, and it fixes references only
 * after all pages are in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using dorrador.Sys.Data;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    /// <summary>
    /// Static methods only; the state they share lives in database tables (tdWPImportIDs,
    /// tdWPImportSessions) and in the client values WebportalImportSessionID and WPPastElementIDs.
    /// </summary>
    public class Import
    {
        #region Public Methods

        /// <summary>
        /// Import a Portal (new) an insert it into the database
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="lDocumentID">DocumentID of the XML file</param>
        /// <returns>Zero on error !! </returns>
        public static int glImportPortal(Sys.Data.ClientInfo oClientInfo, int lDocumentID)
        {
            Sys.Xml.XmlDocument oXml = new Sys.Xml.XmlDocument();

            // Fetches the stored document's bytes and decodes them as UTF-8 before parsing. An
            // empty result is reported as a read error and never reaches the parser. Both failure
            // paths add a translated message to oErrors and return 0, the value this class uses
            // for "no portal created".
            byte[] bytData = Sys.Document.DocStorage.galGetBinaryData(oClientInfo, lDocumentID);
            System.Text.Encoding oEnc = System.Text.Encoding.UTF8;

            var sEinData = oEnc.GetString(bytData);
            if (sEinData.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Daten"));
                return 0;
            }
            // loadXML returns false on malformed input; parseError.reason is appended so the user
            // sees the parser's own explanation after the translated prefix.
            if (oXml.loadXML(sEinData) == false)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Daten") + ": " + oXml.parseError.reason);
                return 0;
            }
            // Both loader overloads end here, so the new portal ID or 0 comes from the XmlDocument
            // overload.
            return glImportPortal(oClientInfo, oXml);
        }


        /// <summary>
        /// Import a Portal (new) an insert it into the database
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="sPath">the path to the XML file</param>
        /// <returns>Zero on error !! </returns>
        public static int glImportPortal(Sys.Data.ClientInfo oClientInfo, string sPath)
        {
            Sys.Xml.XmlDocument oXml = new Sys.Xml.XmlDocument();
            // load reads from a file path; on failure the message joins the translated prefix, the
            // path and the parser reason with vbCrLf so each stands on its own line.
            if (oXml.load(sPath) == false)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Portaltemplates") + Sys.Tools.StringFunctions.vbCrLf() + sPath + Sys.Tools.StringFunctions.vbCrLf() + oXml.parseError.reason);
                return 0;
            }
            return glImportPortal(oClientInfo, oXml);
        }


        /// <summary>
        /// Runs the full portal import from a parsed document and returns the new PortalID, or 0
        /// when the document or its root element is missing. Those checks come before any session
        /// is opened or row is written, so an early 0 leaves the database untouched. The steps run
        /// in a fixed order: portal row, portal texts, devices, formats, default formats, pages,
        /// reference fixing, stylesheet files, then session close.
        /// </summary>
        public static int glImportPortal(Sys.Data.ClientInfo oClientInfo, Sys.Xml.XmlDocument oXml)
        {
            // Logging throughout this class is gated per call by the UseWPImportLogging general
            // property, default false; it only writes system events and never changes what is
            // imported.
            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("Start ImportPortal by XML");
            }

            if (oXml == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe"));
                return 0;
            }
            if (oXml.documentElement == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei der Datenübergabe"));
                return 0;
            }


            // Opens or reuses the import session before any ID pair is stored, so every
            // gbInsertImportID call below tags its row with this session and mlGetNewID only
            // matches pairs from this run. The returned ID is not kept; later code reads it from
            // the client value.
            glOpenImportSession(oClientInfo, "Portal Import");

            Sys.Xml.XmlNode oActNode;
            string sName;
            Sys.Tools.DynamicObject oPortal = new Sys.Tools.DynamicObject();
            String sSQL;

            // The empty portal row is created first because its new ID is the key for every row
            // inserted below and for every tdWPImportIDs pair of this run.
            int lNewPortalID = PortalFunctions.glCreateNewPortal(oClientInfo);
            
            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                oClientInfo.LogSysEvent("New (empty) Portal created without TemplateID. New PortalID: " + lNewPortalID + " Starting to import sub elements now!");

            oPortal.set_Prop("PortalID", lNewPortalID);

            oActNode = oXml.documentElement;
            // Copies each top-level child of the root into the DynamicObject, keyed by node name
            // and with XML-decoded text, skipping the five collection nodes that are handled
            // further down. Values such as StartPage or ErrorPageNotFound arrive here as source
            // page IDs and are remapped near the end of this method.
            foreach (Sys.Xml.XmlNode oNode in oActNode.childNodes())
            {
                sName = oNode.nodeName;
                if (sName != "WPFormats" &&
                    sName != "WPDefaultFormats" &&
                    sName != "WPPages" &&
                    sName != "WPPortalTexts" &&
                    sName != "WPDevices")
                    oPortal.set_Prop(sName, Sys.Xml.XmlFunctions.gsXMLDecode(oNode.text));
            }
            
            // When PortalDesc exists, SourceTemplateName is rebuilt from the template name and the
            // description. This set_Prop runs after the loop above, so it replaces any
            // SourceTemplateName copied from the XML. Example: SourceTemplateName 'Shop' and
            // PortalDesc 'Main' give 'Shop >> Main'; without a template name the value is just
            // 'Main'. Left then cuts the result to 125 characters.
            if (oXml.documentElement.selectSingleNode("PortalDesc") != null)
            {
                string sPortalDesc = oXml.documentElement.selectSingleNode("PortalDesc").text;
                string sTemplateName = (oXml.documentElement.selectSingleNode("SourceTemplateName") != null ? oXml.documentElement.selectSingleNode("SourceTemplateName").text : string.Empty);
                
                if (!String.IsNullOrEmpty(sTemplateName))
                    sPortalDesc = sTemplateName + " >> " + sPortalDesc;

                oPortal.set_Prop("SourceTemplateName", Sys.Tools.StringFunctions.Left(sPortalDesc, 125));
            }

            sSQL = "";
            // Reads the new portal row with all columns so gbBuildUpdateExpression can match the
            // DynamicObject's property names against them. PortalID and PortalName are named in
            // its exclusion list.
            Sys.Data.Recordset oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPPortals", "PortalID=" + lNewPortalID,
                "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // gbBuildUpdateExpression fills sSQL by ref. If it returns false, the portal row stays
            // as created and, with logging on, the object's properties are dumped through
            // gsDynamicObjectToString. An empty expression skips the UPDATE.
            if (Sys.Data.DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPortal, oRsTab, "PortalID,PortalName", ref sSQL))
            {
                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Update tdWPPortals by Import with qry: " + sSQL);

                if (sSQL.bIsNotNullOrEmpty())
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", sSQL, "PortalID=" + lNewPortalID);
            }
            else
            {
                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Building tdWPPortal Update Statement failed!" + gsDynamicObjectToString(oPortal));
            }

            // The '//' XPath prefix searches the whole document rather than only the root's
            // children, so the first WPPortalTexts node found anywhere is used. The logged count
            // is the raw child count, including children that gbImportPortalText skips for having
            // no TextName.
            oActNode = oXml.documentElement.selectSingleNode("//WPPortalTexts");
            if (oActNode != null)
            {
                foreach (Sys.Xml.XmlNode oNode in oActNode.childNodes())
                    gbImportPortalText(oClientInfo, lNewPortalID, oNode);

                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Imported WPPortalTexts Count: " + oActNode.childNodes().length);
            }

            // Device rows are shared by name across portals; each child still links the device to
            // this new portal through tdWPPortalDevices.
            oActNode = oXml.documentElement.selectSingleNode("//WPDevices");
            if (oActNode != null)
            {
                foreach (Sys.Xml.XmlNode oNode in oActNode.childNodes())
                    gbImportDevice(oClientInfo, lNewPortalID, oNode);

                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Imported WPDevices Count: " + oActNode.childNodes().length);
            }

            // Formats must come before default formats. gbImportDefaultFormat maps its FormatID
            // through the format pairs that gbImportFormat writes, and a missing pair maps to 0.
            oActNode = oXml.documentElement.selectSingleNode("//WPFormats");
            if (oActNode != null)
            {
                foreach (Sys.Xml.XmlNode oNode in oActNode.childNodes())
                    gbImportFormat(oClientInfo, lNewPortalID, oNode);

                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Imported WPFormats Count: " + oActNode.childNodes().length);
            }

            oActNode = oXml.documentElement.selectSingleNode("//WPDefaultFormats");
            if (oActNode != null)
            {
                foreach (Sys.Xml.XmlNode oNode in oActNode.childNodes())
                    gbImportDefaultFormat(oClientInfo, lNewPortalID, oNode);

                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Imported WPDefaultFormats Count: " + oActNode.childNodes().length);
            }

            oActNode = oXml.documentElement.selectSingleNode("//WPPages");
            if (oActNode != null)
            {
                // always disable import ID adjusting in this scenario. will be done at end of import routine to ensure we get all pages and elements and got all import ids mapped
                foreach (Sys.Xml.XmlNode oNode in oActNode.childNodes())
                {
                    // lNewPageID is only needed for the ref signature. The new ID it receives is
                    // not used here, because the adjust pass below finds the pages again by
                    // PortalID.
                    int lNewPageID = 0;
                    gbImportPage(oClientInfo, lNewPortalID, oNode, ref lNewPageID, true);
                }
                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Imported WPPages Count: " + oActNode.childNodes().length);
            }

            // Einstiegsseite korrigieren
            int lPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "StartPage", "tdWPPortals", "PortalID=" + lNewPortalID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // StartPage was copied from the XML in the portal loop and still holds the source page
            // ID, so it is replaced by the mapped new ID. Example: XML StartPage 12, with page 12
            // imported as 845, gives StartPage=845. A stored 0 means no start page and is left
            // alone. If no pair exists, mlGetNewID returns 0 and that 0 is written.
            if (lPageID != 0)
            {
                lPageID = mlGetNewID(oClientInfo, lNewPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", "StartPage=" + lPageID, "PortalID=" + lNewPortalID);
            }
            // Notfallseite korrigieren
            lPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ErrorPageNotFound", "tdWPPortals", "PortalID=" + lNewPortalID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Same mapping as for StartPage, applied to the page shown when a page is not found.
            if (lPageID != 0)
            {
                lPageID = mlGetNewID(oClientInfo, lNewPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", "ErrorPageNotFound=" + lPageID, "PortalID=" + lNewPortalID);
            }
            // Notfallseite  bei Rechteproblemen korrigieren
            lPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ErrorPagePermission", "tdWPPortals", "PortalID=" + lNewPortalID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Same mapping again, for the page shown on permission problems.
            if (lPageID != 0)
            {
                lPageID = mlGetNewID(oClientInfo, lNewPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", "ErrorPagePermission=" + lPageID, "PortalID=" + lNewPortalID);
            }
            // Passwortwechsel
            lPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "PasswordChangePageID", "tdWPPortals", "PortalID=" + lNewPortalID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Same mapping for the password change page. Pages must all be imported before these
            // four lookups, which the order of this method ensures.
            if (lPageID != 0)
            {
                lPageID = mlGetNewID(oClientInfo, lNewPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", "PasswordChangePageID=" + lPageID, "PortalID=" + lNewPortalID);
            }

            Sys.Data.FastRecordset oFRs;

            // This second pass rewrites the page, element and redirect references of every page of
            // the new portal, in PageID order. It must follow the complete page import so that
            // every ID pair of this session already exists when a reference is looked up.
            oFRs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "PageID", "tdWPPages", "PortalID=" + lNewPortalID, "", "PageID", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!oFRs.EOF)
            {
                gbAdjustPageIDs(oClientInfo, lNewPortalID, oFRs[0].lValue);
                oFRs.MoveNext();
            }

            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                oClientInfo.LogSysEvent("Write/ Craete Portal StyleSheet and Element StyleSheet files for Portal: " + lNewPortalID);
            
            // The two stylesheet files are written last, after all rows of the portal are inserted
            // and their IDs adjusted.
            StyleSheets.gbWritePortalStylesheetFile(oClientInfo, lNewPortalID);
            StyleSheets.gbWriteElementsStylesheetFile(oClientInfo, lNewPortalID);

            // Clears the session client value. The portal ID is returned even if single
            // sub-imports returned false, because their results are not checked.
            gbCloseImportSession(oClientInfo);
            return lNewPortalID;
        }


        ///<summary>
        ///Device importieren
        ///</summary>
        public static bool gbImportDevice(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oFormatNode)
        {
            {
                // required columns
                string sName = msGetSubNodeText(oFormatNode, "DeviceName");
                // DeviceName is the only required field; a device without it is skipped and false
                // is returned, which glImportPortal does not check.
                if (sName.bIsNullOrEmpty())
                    return false;

                // optional columns
                string sDevicesDesc = msGetSubNodeText(oFormatNode, "DeviceDescription");
                string sMinWidth = msGetSubNodeText(oFormatNode, "MinWidth");
                string sMaxWidth = msGetSubNodeText(oFormatNode, "MaxWidth");
                string sCustomMediaTag = msGetSubNodeText(oFormatNode, "CustomMediaTag");
                

                string sSQL;

                // Devices are keyed by DeviceName alone, not by portal. An existing device of that
                // name keeps its stored description, widths and media tag, and the XML values for
                // them are dropped.
                if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "DeviceName", "tdWPDevices", "DeviceName=" + sName.gs2Sql(), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
                {
                    // Device anlegen
                    sSQL = "INSERT INTO tdWPDevices(DeviceName,DeviceDescription,MinWidth,MaxWidth,CustomMediaTag) VALUES (" + sName.gs2Sql() + "," + sDevicesDesc.gs2Sql() + "," + sMinWidth.gs2Sql() + "," + sMaxWidth.gs2Sql() + "," + sCustomMediaTag.gs2Sql() + ")";

                    Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                }

                // Devices zuordnen
                sSQL = "INSERT INTO tdWPPortalDevices(DeviceName,PortalID,InActive) VALUES (" + sName.gs2Sql() + "," + lPortalID + ",0)";
                // The link row is inserted even when the device already existed, with InActive 0.
                // Two device children with the same name in one import insert two link rows.
                Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            }
            return true;
        }


        ///<summary>
        ///Format importieren
        ///</summary>
        public static bool gbImportFormat(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oFormatNode)
        {
            int lNewFormatID, lFormatID;

            // required columns
            string sName = msGetSubNodeText(oFormatNode,"FormatName");
            // FormatName is required. Without it nothing is inserted and no ID pair is written, so
            // later references to this format's source ID map to 0.
            if (sName.bIsNullOrEmpty())
                return false;

            // optional columns
            string sDesc = msGetSubNodeText(oFormatNode, "FormatDesc");
            string sCSS;
            string sDevice = msGetSubNodeText(oFormatNode, "DeviceName");
            sCSS = msGetSubNodeText(oFormatNode, "StyleText");
            string sFormatGroup = msGetSubNodeText(oFormatNode, "FormatGroup");

            // The source FormatID is read only for the ID pair; the new row always takes its key
            // from glGetNextRecordID.
            lFormatID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oFormatNode, "FormatID"));
            
            // Get next Format ID
            lNewFormatID = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPFormats");
            String sSQL = " INSERT INTO tdWPFormats(FormatID,PortalID,FormatName,FormatDesc,DeviceName,FormatGroup) " +
                "VALUES(" + lNewFormatID + ", " + lPortalID + ", " + Sys.Data.DataTools.gsStr2Sql(sName) + ", " +
                Sys.Data.DataTools.gsStr2Sql(sDesc) + "," +
                Sys.Data.Extensions.gs2Sql(sDevice)+","+
                Sys.Data.Extensions.gs2Sql(sFormatGroup) + ") ";
            Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            
            // cant pass styletext to sql statement (too long). will pass empty content and update it then
            if (sCSS.bIsNotNullOrEmpty())
                Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPFormats", "StyleText", sCSS, "FormatID=" + lNewFormatID);

            // TypeID 2 marks a format pair. gbImportDefaultFormat and gbAdjustElementIDs read
            // these pairs through wfImportIDFormat, so that enum member must cast to 2 for the
            // lookups to match.
            gbInsertImportID(oClientInfo, lPortalID, 2, lFormatID, lNewFormatID);

            Sys.Xml.XmlNode oSubNode = oFormatNode.selectSingleNode("WPFormatStyles");
            if (oSubNode != null)
            {
                String sStyleTag, sStyleContent;
                // Each style child needs a StyleTag and is otherwise skipped silently;
                // StyleContent may be empty.
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sStyleTag = msGetSubNodeText(oNode, "StyleTag");
                    sStyleContent = msGetSubNodeText(oNode, "StyleContent");
                    if (sStyleTag.bIsNotNullOrEmpty())
                    {
                        sSQL = "INSERT INTO tdWPFormatStyles(FormatID,StyleTag,StyleContent) VALUES(" + lNewFormatID + ", " + Sys.Data.DataTools.gsStr2Sql(sStyleTag) + ", " + Sys.Data.DataTools.gsStr2Sql(sStyleContent) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Format importieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="oFormatNode"></param>
        /// <returns></returns>
        public static bool gbImportDefaultFormat(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oFormatNode)
        {
            int lFormatID, lOrigFormatID;
            string sHTMLTag, sPseudoclass;

            // required columns
            sHTMLTag = msGetSubNodeText(oFormatNode, "HTMLTag");
            sPseudoclass = msGetSubNodeText(oFormatNode, "Pseudoclass");
            lFormatID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oFormatNode, "FormatID"));
            // Both format references are source IDs mapped through this session's format pairs, so
            // real IDs come out only after gbImportFormat has run for the same document. Example:
            // FormatID 7 imported as 210 maps to 210; a FormatID without a pair maps to 0, and 0
            // is inserted.
            lFormatID = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDFormat, lFormatID);
            lOrigFormatID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oFormatNode, "OrigFormatID"));
            lOrigFormatID = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDFormat, lOrigFormatID);

            // Every call inserts a row, also when HTMLTag is empty, and the method always returns
            // true.
            String sSQL = " INSERT INTO tdWPDefaultFormats(RecordID,PortalID,HTMLTag,Pseudoclass,FormatID,OrigFormatID) " +
                "VALUES(" + Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPDefaultFormats") + ", " + lPortalID + ", " + Sys.Data.DataTools.gsStr2Sql(sHTMLTag) + ", " +
                Sys.Data.DataTools.gsStr2Sql(sPseudoclass) + ", " + lFormatID + ", " + lOrigFormatID + ") ";
            Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

            return true;
        }


        /// <summary>
        /// Importiert ein identifiziertes XML-Fragment in die Datenbank (Webportal-Seiten)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="oPageNode"></param>
        /// <returns></returns>
        public static bool gbImportPage(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oPageNode)
        {
            int lNewPageID = 0;
            // Imports one page and fixes its references right away (bDontAdjustIDs false). This
            // only resolves references to pages and elements whose ID pairs already exist at that
            // moment.
            return gbImportPage(oClientInfo, lPortalID, oPageNode, ref lNewPageID, false);
        }


        /// <summary>
        /// Importiert ein identifiziertes XML-Fragment in die Datenbank (Webportal-Seiten)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="oPageNode"></param>
        /// <param name="lNewPageID"> returns the new Page ID </param>
        /// <returns></returns>
        public static bool gbImportPage(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oPageNode, ref int lNewPageID)
        {
            // Same as the overload above, but hands the new page ID back through the ref
            // parameter.
            return gbImportPage(oClientInfo, lPortalID, oPageNode, ref lNewPageID, false);
        }

        /// <summary>
        /// Importiert ein identifiziertes XML-Fragment in die Datenbank (Webportal-Seiten)
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="oPageNode"></param>
        /// <param name="lNewPageID"> returns the new Page ID </param>
        /// <param name="bDontAdjustIDs"> true, creates a new pageId but doent adjust it (e.g. used in Batch mode, then adjust needs to be done at the end of the routine!)</param>
        /// <returns></returns>
        public static bool gbImportPage(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oPageNode, ref int lNewPageID, bool bDontAdjustIDs)
        {
            // Reset first so the caller sees 0 when the page is skipped for lacking PageDesc.
            lNewPageID = 0;
            int lOrigPageID;
            int lPageID;

            string sDesc = msGetSubNodeText(oPageNode, "PageDesc");
            if (sDesc.bIsNullOrEmpty())
                return false;

            string sCSS = msGetSubNodeText(oPageNode, "StyleText");
            // The source PageID is kept only for the ID pair written below; the new row gets a
            // fresh ID.
            lOrigPageID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oPageNode, "PageID"));
            lPageID = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPPages");

            // Only key, portal and description go into the first INSERT. The other columns come
            // from the DynamicObject update further down, which needs the row to exist.
            String sSQL = " INSERT INTO tdWPPages(PageID,PortalID,PageDesc) " +
                "VALUES(" + lPageID + ", " + lPortalID + ", " + Sys.Data.DataTools.gsStr2Sql(sDesc) + ") ";
            Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

            // cant pass styletext to sql statement (too long). will pass empty content and update it then
            if (sCSS.bIsNotNullOrEmpty())
                Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPPages", "StyleText", sCSS, "PageID=" + lPageID);

            string sName;
            Sys.Tools.DynamicObject oPage = new Sys.Tools.DynamicObject();
            // Copies the remaining child nodes as column values, XML-decoded, leaving out
            // StyleText and the five sub-collections that get their own tables below. ParentPage,
            // RedirectPage and similar values are copied as source IDs and are rewritten later by
            // gbAdjustPageIDs.
            foreach (Sys.Xml.XmlNode oNode in oPageNode.childNodes())
            {
                sName = oNode.nodeName;
                if (sName != "StyleText" &&
                    sName != "WPPageTexts" &&
                    sName != "WPPageNames" &&
                    sName != "WPPageRedirects" &&
                    sName != "WPPageRights" &&
                    sName != "WPElements")
                    oPage.set_Prop(sName, Sys.Xml.XmlFunctions.gsXMLDecode(oNode.text));
            }

            Sys.Data.Recordset oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPPages", "PageID=" + lPageID,
                "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sSQL = "";
            // PageID and StyleText are named in the exclusion list. The update is skipped when the
            // built expression is empty, and with logging on the expression is logged together
            // with the new and source page IDs.
            if (Sys.Data.DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPage, oRsTab, "PageID,StyleText", ref sSQL))
            {
                if (sSQL.bIsNotNullOrEmpty())
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", sSQL, "PageID=" + lPageID);

                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("Import WP Page (New: " + lPageID + " Orig: " + lOrigPageID + ") Deatails with qry:" + sSQL);
            }

            // TypeID 0 records the page pair. It is read back through wfImportIDPage in
            // gbAdjustPageIDs and for the portal's start and error pages.
            gbInsertImportID(oClientInfo, lPortalID, 0, lOrigPageID, lPageID);

            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                oClientInfo.LogSysEvent("Import WP Page sub elements");

            // Seitentexte auswerten
            Sys.Xml.XmlNode oSubNode = oPageNode.selectSingleNode("WPPageTexts");
            if (oSubNode != null)
            {
                String sTextName, sLanguage, sContent, sContentLong;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sTextName = msGetSubNodeText(oNode, "TextName");
                    sLanguage = msGetSubNodeText(oNode, "LanguageID");
                    sContent = msGetSubNodeText(oNode, "TextContent");
                    sContentLong = msGetSubNodeText(oNode, "TextContentLong");
                    // Text rows need a TextName. TextContentLong is written through gbUpdateMemo
                    // after the INSERT, on the row matched by page, name and language.
                    if (sTextName.bIsNotNullOrEmpty())
                    {
                        sSQL = "INSERT INTO tdWPPageTexts(PageID,TextName,LanguageID,TextContent) VALUES(" + lPageID + ", " + Sys.Data.DataTools.gsStr2Sql(sTextName) + ", " + Sys.Data.DataTools.gsStr2Sql(sLanguage) + ", " + Sys.Data.DataTools.gsStr2Sql(sContent) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                        if (sContentLong.bIsNotNullOrEmpty())
                            Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPPageTexts", "TextContentLong", sContentLong, "PageID=" + lPageID + " AND TextName=" + Sys.Data.DataTools.gsStr2Sql(sTextName) + " AND LanguageID=" + Sys.Data.Extensions.gs2Sql(sLanguage));
                    }
                }
            }


            // Seitennamen wiederherstellen
            oSubNode = oPageNode.selectSingleNode("WPPageNames");
            if (oSubNode != null)
            {
                String sPageName, sLanguage;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sPageName = msGetSubNodeText(oNode, "PageName");
                    sLanguage = msGetSubNodeText(oNode, "LanguageID");
                    // Each page name gets its own EntryID from glGetNextRecordID; entries without
                    // a PageName are skipped.
                    if (sPageName.bIsNotNullOrEmpty())
                    {
                        sSQL = "INSERT INTO tdWPPageNames(EntryID,PageID,PageName,LanguageID) VALUES(" + Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPPageNames") + ", " + lPageID + ", " + Sys.Data.DataTools.gsStr2Sql(sPageName) + ", " + Sys.Data.DataTools.gsStr2Sql(sLanguage) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }


            // die Redirects wiederherstellen
            oSubNode = oPageNode.selectSingleNode("WPPageRedirects");
            if (oSubNode != null)
            {
                int lConditionID, lTargetPageID;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    lConditionID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "ConditionID"));
                    lTargetPageID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "TargetPageID"));
                    // A redirect is stored only when both IDs convert to non-zero. TargetPageID is
                    // still a source page ID here and is rewritten by gbAdjustPageIDs; ConditionID
                    // is stored as given.
                    if ((lConditionID != 0) && (lTargetPageID != 0))
                    {
                        sSQL = "INSERT INTO tdWPPageRedirects(PageID,ConditionID,TargetPageID) VALUES(" + lPageID + ", " + lConditionID + ", " + lTargetPageID + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            // the rights
            oSubNode = oPageNode.selectSingleNode("WPPageRights");
            if (oSubNode != null)
            {
                string sCatalogName;
                int lCatalog, lPermRead, lPermChange;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sCatalogName = msGetSubNodeText(oNode, "CatalogName");
                    // Rights refer to user catalogs by name. mlGetUserCatalog finds or creates the
                    // catalog, so a right is skipped only when that returns 0. PermRead and
                    // PermChange are stored as the converted integers.
                    lCatalog = mlGetUserCatalog(oClientInfo, sCatalogName);
                    lPermRead = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "PermRead"));
                    lPermChange = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "PermChange"));
                    if (lCatalog != 0)
                    {
                        sSQL = "INSERT INTO tdCMSUserRights(GroupID,RecordEntityID,RecordID,PermRead,PermChange) VALUES(" + lCatalog + ", 5500, " + lPageID + ", " + lPermRead + ", " + lPermChange + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            oSubNode = oPageNode.selectSingleNode("WPElements");
            if (oSubNode != null)
            {
                // Elements are imported after the page row exists, because each element row is
                // inserted with the new PageID.
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                    glImportElement(oClientInfo, lPortalID, lPageID, oNode);
            }

            // lNewPageID is set only after all sub-data is in. With bDontAdjustIDs true, the
            // caller must run gbAdjustPageIDs for this page later, as glImportPortal does for all
            // pages.
            lNewPageID = lPageID;

            if (!bDontAdjustIDs)
                gbAdjustPageIDs(oClientInfo, lPortalID, lPageID);

            return true;
        }

        /// <summary>
        /// creates the element new element name by coping the existing one (adding a "_1" in the end if "_"-char is not in string or increase the  digit by one if "_" is in the string).
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="sElementName"></param>
        /// <returns></returns>
        private static string msCreateCoppiedElementName(Sys.Data.ClientInfo oClientInfo, int lPortalID, string sElementName)
        {
            string newElementName = sElementName;

            // The name is checked against element names on every page of the target portal, not
            // just one page; a free name is returned unchanged.
            if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "E.ElementName", "tdWPElements E INNER JOIN tdWPPages P ON E.PageID=P.PageID", "P.PortalID=" + lPortalID +" AND E.ElementName=" + newElementName.gs2Sql(), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {                
                if (newElementName.Contains("_"))
                {
                    // element has "_" in name, so check if value after _ is a digit. if yes incease digit by 1 otherwise overwritten name is empty (this is checked in routine)
                    string textafter_ = newElementName.Substring(newElementName.LastIndexOf('_') + 1);
                    int digitAfter_ = Sys.Tools.DataTypeFunctions.glCInt(textafter_);
                    digitAfter_++;
                    // remove _Digit at end 
                    newElementName = newElementName.Substring(0, newElementName.LastIndexOf("_"));
                    // add increased digit 
                    newElementName = newElementName + "_" + digitAfter_;
                }
                else
                {                    
                    newElementName = newElementName + "_" + "1";                    
                }

                // check again if it exists with overwritten name
                newElementName = msCreateCoppiedElementName(oClientInfo, lPortalID, newElementName);
            }

            return newElementName;
        }

        /// <summary>
        /// Importiert ein Element inkl. Texte und Bilder etc
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="lPageID"></param>
        /// <param name="oElementNode"></param>
        /// <returns></returns>
        public static int glImportElement(Sys.Data.ClientInfo oClientInfo, int lPortalID, int lPageID, Sys.Xml.XmlNode oElementNode)
        {
            // Erzeugt die Elemente und die PageProperties einer Webportal-Seite

            int lElementID;
            int lOrigElementID;
            int lElementType;
            
            string sElementName = msGetSubNodeText(oElementNode, "ElementName");

            // ElementName is required; without it the element and all its sub-data are skipped and
            // 0 is returned.
            if (sElementName.bIsNullOrEmpty())
                return 0; //Abbruch wenn kein ElementName !

            // With WebportalDesignerRenameElements on, a name already used in the target portal is
            // changed to a free one. Otherwise the name is inserted as given, even if it already
            // exists.
            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalDesignerRenameElements", false))
                sElementName = msCreateCoppiedElementName(oClientInfo, lPortalID, sElementName);
            
            string sCSS = msGetSubNodeText(oElementNode, "StyleText");

            lOrigElementID = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oElementNode, "ElementID"));
            lElementType = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oElementNode, "ElementType"));
            lElementID = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPElements");

            // ElementIndex is inserted as 0; an ElementIndex child in the XML replaces it through
            // the update below.
            String sSQL = " INSERT INTO tdWPElements(ElementID,PageID,ElementType,ElementName,ElementIndex) " +
                "VALUES(" + lElementID + ", " + lPageID + ", " + lElementType + ", " +
                Sys.Data.DataTools.gsStr2Sql(sElementName) + ", 0) ";
            Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

            // cant pass styletext to sql statement (too long). will pass empty content and update it then
            if (sCSS.bIsNotNullOrEmpty())
                Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPElements", "StyleText", sCSS, "ElementID=" + lElementID);

            string sName;
            Sys.Tools.DynamicObject oElement = new Sys.Tools.DynamicObject();
            // Unlike the page and portal loops, values here are the raw node text without
            // gsXMLDecode. ElementName is left out so that the possibly renamed name from above is
            // not overwritten.
            foreach (Sys.Xml.XmlNode oNode in oElementNode.childNodes())
            {
                sName = oNode.nodeName;
                if (sName != "StyleText" &&
                    sName != "WPElementTexts" &&
                    sName != "WPElementStyles" &&
                    sName != "WPElementRights" &&
                    sName != "ElementName")
                    oElement.set_Prop(sName, oNode.text);
            }

            Sys.Data.Recordset oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPElements", "ElementID=" + lElementID,
                "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            sSQL = "";
            // PageID is excluded, so the element stays on the page passed in whatever PageID the
            // XML names. ParentElement, OverwriteElementID and similar values arrive as source IDs
            // for gbAdjustElementIDs to fix.
            if (Sys.Data.DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oElement, oRsTab, "ElementID,StyleText,PageID", ref sSQL))
            {
                if (sSQL.bIsNotNullOrEmpty())
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", sSQL, "ElementID=" + lElementID);
            }

            // TypeID 1 marks an element pair, read back through wfImportIDElement for parent,
            // overwrite and inherit-container references.
            gbInsertImportID(oClientInfo, lPortalID, 1, lOrigElementID, lElementID);

            Sys.Xml.XmlNode oSubNode;

            // Texte wiederherstellen
            oSubNode = oElementNode.selectSingleNode("WPElementTexts");
            if (oSubNode != null)
            {
                String sTextName, sLanguage, sContent;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sTextName = msGetSubNodeText(oNode, "TextName");
                    sLanguage = msGetSubNodeText(oNode, "LanguageID");
                    sContent = msGetSubNodeText(oNode, "TextContent");
                    string sContentLong = msGetSubNodeText(oNode, "TextContentLong");
                    // As with page texts, a TextName is required, and the long content is added by
                    // memo update on the row matched by element, name and language.
                    if (sTextName.bIsNotNullOrEmpty())
                    {
                        sSQL = "INSERT INTO tdWPElementTexts(ElementID,TextName,LanguageID,TextContent) VALUES(" + lElementID + ", " + Sys.Data.DataTools.gsStr2Sql(sTextName) + ", " + Sys.Data.DataTools.gsStr2Sql(sLanguage) + ", " + Sys.Data.DataTools.gsStr2Sql(sContent) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                        if (sContentLong.bIsNotNullOrEmpty())
                            Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPElementTexts", "TextContentLong", sContentLong, "ElementID=" + lElementID + " AND TextName=" + Sys.Data.DataTools.gsStr2Sql(sTextName) + " AND LanguageID=" + Sys.Data.DataTools.gsStr2Sql(sLanguage));
                    }
                }
            }

            // Properties wiederherstellen
            oSubNode = oElementNode.selectSingleNode("WPElementProperties");
            if (oSubNode != null)
            {
                string sPropertyName, sValue;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sPropertyName = msGetSubNodeText(oNode, "PropertyName");
                    sValue = msGetSubNodeText(oNode, "PropertyValue");
                    if (sPropertyName.bIsNotNullOrEmpty())
                    {
                        // The delete before each insert keeps one row per element and property
                        // name. If the XML lists a PropertyName twice, the later value wins:
                        // Color=red followed by Color=blue leaves only blue.
                        Sys.Data.DataMethods2.glDBDelete(oClientInfo, "tdWPElementProperties", "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(sPropertyName));
                        sSQL = "INSERT INTO tdWPElementProperties(ElementID,PropertyName,PropertyValue) VALUES(" + lElementID + ", " + Sys.Data.DataTools.gsStr2Sql(sPropertyName) + ", " + Sys.Data.DataTools.gsStr2Sql(sValue) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            // jetzt noch den Elementstyle...
            oSubNode = oElementNode.selectSingleNode("WPElementStyles");
            if (oSubNode != null)
            {
                string sStyleTag, sStyleContent, sSubName;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sStyleTag = msGetSubNodeText(oNode, "StyleTag");
                    sStyleContent = msGetSubNodeText(oNode, "StyleContent");
                    sSubName = msGetSubNodeText(oNode, "SubName");
                    // An empty SubName is stored as '*'.
                    if (sSubName.bIsNullOrEmpty())
                        sSubName = "*";
                    if (sStyleTag.bIsNotNullOrEmpty())
                    {
                        sSQL = "INSERT INTO tdWPElementStyles(ElementID,SubName,StyleTag,StyleContent) VALUES(" + lElementID + ", " + Sys.Data.DataTools.gsStr2Sql(sSubName) + ", " + Sys.Data.DataTools.gsStr2Sql(sStyleTag) + ", " + Sys.Data.DataTools.gsStr2Sql(sStyleContent) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            // jetzt noch die Pictureliste...
            oSubNode = oElementNode.selectSingleNode("WPPictureList");
            if (oSubNode != null)
            {
                // Picture entries are inserted without any required-field check. TargetPage is a
                // source page ID that gbAdjustElementIDs maps later.
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sSQL = "INSERT INTO tdWPPictureLists(RecordID,ElementID,PicturePath,TargetPage,OrderIndex,PictureBigPath) VALUES(" + Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPPictureLists") + ", " + lElementID + ", " + Sys.Data.DataTools.gsStr2Sql(msGetSubNodeText(oNode, "PicturePath")) + ", " + Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "TargetPage")) + ", " + Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "OrderIndex")) + ", " + Sys.Data.DataTools.gsStr2Sql(msGetSubNodeText(oNode, "PictureBigPath")) + ")";
                    Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
            }

            oSubNode = oElementNode.selectSingleNode("WPElementRights");
            if (oSubNode != null)
            {
                string sCatalogName;
                int lCatalog, lPermRead, lPermChange;
                foreach (Sys.Xml.XmlNode oNode in oSubNode.childNodes())
                {
                    sCatalogName = msGetSubNodeText(oNode, "CatalogName");
                    // Same catalog lookup and skip rule as for page rights, stored with the
                    // element's new ID.
                    lCatalog = mlGetUserCatalog(oClientInfo, sCatalogName);
                    lPermRead = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "PermRead"));
                    lPermChange = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "PermChange"));
                    if (lCatalog != 0)
                    {
                        sSQL = "INSERT INTO tdCMSUserRights(GroupID,RecordEntityID,RecordID,PermRead,PermChange) VALUES(" + lCatalog + ", 5600, " + lElementID + ", " + lPermRead + ", " + lPermChange + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            // Element in ClientValues eintragen, die wurden importiert
            string sList = Sys.Data.ClientValues.gsGetClientValue(oClientInfo, "WPPastElementIDs", "");
            sList = sList + ";" + lElementID;
            Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "WPPastElementIDs", sList);

            return lElementID;
        }


        /// <summary>
        /// Looks for adjustable data in all Page-Properties of a given page
        /// usually imported ones, that maybe refer other pages and adjust them
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="lPageID"></param>
        /// <returns></returns>
        public static bool gbAdjustPageIDs(Sys.Data.ClientInfo oClientInfo, int lPortalID, int lPageID)
        {
            // die StationPage und andere Seiten anpassen
            int lOrigPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ParentPage", "tdWPPages", "PageID=" + lPageID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Each reference column is read from the new row, where it still holds the source ID
            // copied from the XML, and is replaced by the mapped ID; 0 means no reference and is
            // skipped. The method expects source IDs in these columns, so a second call on the
            // same page would look up new IDs as if they were source IDs.
            if (lOrigPageID != 0)
            {
                int lPageIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lOrigPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "ParentPage=" + lPageIDP, "PageID=" + lPageID);
            }
            lOrigPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "RedirectPage", "tdWPPages", "PageID=" + lPageID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lOrigPageID != 0)
            {
                int lPageIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lOrigPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "RedirectPage=" + lPageIDP, "PageID=" + lPageID);
            }
            lOrigPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "FallbackPage", "tdWPPages", "PageID=" + lPageID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lOrigPageID != 0)
            {
                int lPageIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lOrigPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "FallbackPage=" + lPageIDP, "PageID=" + lPageID);
            }
            lOrigPageID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "DetailNotAllowedPageID", "tdWPPages", "PageID=" + lPageID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lOrigPageID != 0)
            {
                int lPageIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lOrigPageID);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "DetailNotAllowedPageID=" + lPageIDP, "PageID=" + lPageID);
            }

            int lPageIDE;
            lPageIDE = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "InheritContainer", "tdWPPages", "PageID=" + lPageID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lPageIDE != 0)
            {
                // InheritContainer names an element, so it is mapped through element pairs, not
                // page pairs.
                lPageIDE = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDElement, lPageIDE);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "InheritContainer=" + lPageIDE, "PageID=" + lPageID);
            }

            // die Weiterleitungen anpassen
            Sys.Data.FastRecordset oFRs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "ConditionID,TargetPageID", "tdWPPageRedirects", "PageID=" + lPageID, "", "ConditionID", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Each redirect's TargetPageID is mapped through page pairs and written back on the
            // row matched by PageID and ConditionID.
            while (!oFRs.EOF)
            {
                lOrigPageID = oFRs[1].lValue;
                if (lOrigPageID != 0)
                {
                    int lOrigPageIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, lOrigPageID);
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPageRedirects", "TargetPageID=" + lOrigPageIDP, "PageID=" + lPageID + " AND ConditionID=" + oFRs[0].lValue);
                }
                oFRs.MoveNext();
            }

            // Zum Schluss noch alle Elemente durchgehen udn deren Properties entsprechend anpassen

            oFRs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "PageID=" + lPageID, "", "ElementID", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The element count is logged only when the recordset has rows; otherwise 0 is logged.
            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                oClientInfo.LogSysEvent("Adjust PageIDs for Portal: " + lPortalID + " And Page: " + lPageID + " ElementCount: " + (oFRs != null && !oFRs.EOF ? oFRs.RecordCount : 0));

            // Elements are adjusted here page by page, so callers of gbAdjustPageIDs need no
            // separate gbAdjustElementIDs call.
            while (!oFRs.EOF)
            {
                gbAdjustElementIDs(oClientInfo, lPortalID, lPageID, oFRs[0].lValue);
                oFRs.MoveNext();
            }
            return true;
        }

        /// <summary>
        /// Alle Properties des Elements anpassen, bei denen Formate/Texte/Seiten in einen
        /// Elementwert eingetragen sind.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="lPageID"></param>
        /// <param name="lElementID"></param>
        /// <returns></returns>
        public static bool gbAdjustElementIDs(Sys.Data.ClientInfo oClientInfo, int lPortalID, int lPageID, int lElementID)
        {
            // get the old pageIDs and put the new ones back in...

            // StationPage casue it is not stored in Properties!
            int lOrigElementIDP = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ParentElement", "tdWPElements", "ElementID=" + lElementID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // ParentElement is mapped through element pairs, like the page references in
            // gbAdjustPageIDs.
            if (lOrigElementIDP != 0)
            {
                lOrigElementIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDElement, lOrigElementIDP);
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ParentElement=" + lOrigElementIDP, "ElementID=" + lElementID);
            }


            // to enable copy of pages overwritten copys are not adjusted but are set back!
            int lOrigOverwriteElementID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "OverwriteElementID", "tdWPElements", "ElementID=" + lElementID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // OverwriteElementID is mapped through element pairs. When no pair exists and the open
            // session's description contains 'past' in any case, the source ID is kept if it names
            // an element already in this portal. Example: copying element 300 within portal 4
            // finds no pair for 300, but 300 is on a page of portal 4, so it stays 300. In every
            // other unmapped case the value becomes 0.
            if (lOrigOverwriteElementID != 0)
            {
                int lOrigOverwriteElementIDP = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDElement, lOrigOverwriteElementID);

                if (lOrigOverwriteElementIDP == 0)
                {
                    // check if copy to past portal:
                    int ImportSesideID = Sys.Data.ClientValues.glGetClientValue(oClientInfo, "WebportalImportSessionID", 0);
                    if (ImportSesideID > 0)
                    {
                        string ImportSessionDesc = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "SessionDesc", "tdWPImportSessions", "SessionID=" + ImportSesideID, "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (ImportSessionDesc.ToLower().Contains("past"))
                        {
                            // set overwrite id if the old element id belongs to the current portal
                            if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "1", "tdWPPages P INNER JOIN tdWPElements E ON E.PageID=P.PageID", "E.ElementID = " + lOrigOverwriteElementID + " AND P.PortalID = " + lPortalID,Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            {
                                lOrigOverwriteElementIDP = lOrigOverwriteElementID;
                            }
                        }
                    }    
                }

                // The write is skipped when the result equals the stored value, which is exactly
                // the outcome of the copy rule above.
                if (lOrigOverwriteElementIDP != lOrigOverwriteElementID)
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "OverwriteElementID=" + lOrigOverwriteElementIDP, "ElementID=" + lElementID);                
            }

            // first the formats...
            Sys.Data.Recordset oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "PropertyName,PropertyValue",
                     "tdWPElementProperties", "ElementID=" + lElementID + " AND PropertyName like 'WPFormat%' AND PropertyName not like '%Ext' AND PropertyName NOT Like '%_TextDesc'",
                     "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Covers properties whose names start with WPFormat, excluding the '...Ext' companions
            // and '..._TextDesc' entries. Each value is mapped through format pairs, and the
            // companion '<name>Ext' property is then set to the mapped format's FormatName. An
            // unmapped value gives 0 and an empty name.
            while (!oRsTab.EOF)
            {
                // A property name ending in 'ext' in any case is left untouched here; its base
                // property fills it in.
                if (Sys.Tools.StringFunctions.LCase(Sys.Tools.StringFunctions.Right(oRsTab[0].sValue, 3))== "ext")
                {
                    // do not set here! the basic propertie is set and this "extend" will be updated at the end
                }
                else
                {
                    var lNewFormatID = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDFormat, oRsTab[1].lValue);
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=" + Sys.Data.DataTools.gsStr2Sql(lNewFormatID.ToString()), "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[0].sValue));

                    var NewFormatName = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + lNewFormatID, "",Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=" + Sys.Data.DataTools.gsStr2Sql(NewFormatName), "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[0].sValue + "Ext"));
                }

                oRsTab.MoveNext();
            }

            int t, n;
            int lElementType = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ElementType", "tdWPElements", "ElementID=" + lElementID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // tdWPImportAdjust lists, per element type, which property holds a reference and of
            // which kind: AdjustType 0 maps through page pairs, 1 through element pairs, 3 through
            // text pairs. Any other AdjustType leaves n at 0, and the property is not changed.
            oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "AdjustType,PropertyName",
                "tdWPImportAdjust", "ElementType=" + lElementType, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!oRsTab.EOF)
            {
                n = 0;
                // The property value is read as an integer; 0 means the property holds no
                // reference and the row is skipped.
                t = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdWPElementProperties", "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[1].sValue), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (t != 0)
                {
                    if (oRsTab[0].lValue == 0)
                        n = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, t);
                    else if (oRsTab[0].lValue == 1)
                        n = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDElement, t);
                    else if (oRsTab[0].lValue == 3)
                    {
                        // Es sollen nur importierte Texte korrigiert werden und nur die, die seit dem Import noch nicht geändert wurden
                        bool bAdjusted = mbPropertyWasAdjusted(oClientInfo, lElementID, oRsTab[1].sValue);
                        // A text reference is remapped only once, because the
                        // '<name>_ImportIDAdjusted' flag blocks later runs. After mapping, the
                        // property's '<name>_TextDesc' must equal the target text's TextDesc,
                        // ignoring case. On a mismatch n is reset to 0 and nothing is written; on
                        // a match the flag is set. Example: Title=15, pair 15 to 480,
                        // Title_TextDesc 'Intro' and text 480 described 'intro' give Title=480.
                        if (!bAdjusted)
                        {
                            n = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDText, t);
                            if (n != 0)
                            {
                                string sTextDesc;
                                string sContent;

                                sTextDesc = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdWPElementProperties",
                                    "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[1].sValue + "_TextDesc"), "",Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                sContent = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "TextDesc", "tdWPTexts", "TextID=" + n,
                                    "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (Sys.Tools.StringFunctions.LCase(sContent) != Sys.Tools.StringFunctions.LCase(sTextDesc))
                                    n = 0;
                                else
                                    mSetPropertyAdjustedFlag(oClientInfo, lElementID, oRsTab[1].sValue);
                            }
                        }
                    }

                    if (n != 0)
                        Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=" + Sys.Data.DataTools.gsStr2Sql(n.ToString()), "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[1].sValue));
                }
                oRsTab.MoveNext();
            }

            oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "RecordID,TargetPage",
                "tdWPPictureLists", "ElementID=" + lElementID, "", "OrderIndex", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // TargetPage of each picture entry is mapped through page pairs. Here a 0 from a
            // missing pair leaves the entry unchanged.
            while (!oRsTab.EOF)
            {
                t = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDPage, oRsTab[1].lValue);
                if (t != 0)
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPictureLists", "TargetPage=" + t, "RecordID=" + oRsTab[0].lValue);
                oRsTab.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Neue Texte anlegen bzw vorhandene aktualisieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lDocumentID"></param>
        /// <param name="bOverwrite"></param>
        /// <param name="lPortalID"></param>
        /// <returns></returns>
        public static bool gbImportTexts(Sys.Data.ClientInfo oClientInfo, int lDocumentID, bool bOverwrite, int lPortalID)
        {
            Sys.Xml.XmlDocument oXml = new Sys.Xml.XmlDocument();

            // Same load path as the document overload of glImportPortal, but failures return
            // false.
            byte[] bytData = Sys.Document.DocStorage.galGetBinaryData(oClientInfo, lDocumentID);
            System.Text.Encoding oEnc = System.Text.Encoding.UTF8;

            string sEinData = oEnc.GetString(bytData);
            if (sEinData.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Daten"));
                return false;
            }
            if (oXml.loadXML(sEinData) == false)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Daten") + ": " + oXml.parseError.reason);
                return false;
            }
            return gbImportTexts(oClientInfo, oXml, bOverwrite, lPortalID);
        }


        /// <summary>
        /// Neue Texte anlegen bzw vorhandene aktualisieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oXml"></param>
        /// <param name="bOverwrite"></param>
        /// <param name="lPortalID"></param>
        /// <returns></returns>
        public static bool gbImportTexts(Sys.Data.ClientInfo oClientInfo, Sys.Xml.XmlDocument oXml, bool bOverwrite, int lPortalID)
        {
            Sys.Xml.XmlNode oActNode;
            Sys.Tools.DynamicObject oText;
            Sys.Data.Recordset oRsTab;
            string sSQL;
            int lAct, lTextID;
            string sTextDesc, sTextGroup;

            int lImported = 0;
            int lNEW = 0;
            int lUpdated = 0;

            if (oXml == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe"));
                return false;
            }
            if (oXml.documentElement == null)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler bei der Datenübergabe"));
                return false;
            }

            oActNode = oXml.documentElement;

            // Only direct WPText children of the root are read.
            foreach (Sys.Xml.XmlNode oNode in oActNode.selectNodes("WPText"))
            {
                lAct = 0;

                sTextDesc = msGetSubNodeText(oNode, "TextDesc");
                sTextGroup = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "TextGroup");
                lTextID = Sys.Tools.DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "TextID"));

                // Texts without TextDesc or TextGroup are skipped and not counted. With
                // bOverwrite, an existing text is looked up by TextDesc alone, across all groups,
                // and reused. Without bOverwrite, every text is inserted as new even when its
                // description already exists.
                if (sTextDesc.bIsNullOrEmpty() || sTextGroup.bIsNullOrEmpty())
                    continue;

                // Soll der Text überschrieben weerden, dann prüfen ob der Text schon vorhanden ist, ansonsten einen neuen Text anlegen
                if (bOverwrite == true && sTextDesc.bIsNotNullOrEmpty())
                    lAct = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "TextID", "tdWPTexts", "TextDesc=" + Sys.Data.DataTools.gsStr2Sql(sTextDesc), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // wenn noch nicht vorhanden dann ein neuen Text anlegen
                if (lAct == 0)
                {
                    // zunächst prüfen, ob die Textgruppe schon vorhanden ist ansonsten hinzufügen
                    mCheckTextGroup(oClientInfo, sTextGroup);

                    // Die Generelle Informationen einfügen, dann die Sprachabhängigen einfügen
                    lAct = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPTexts");
                    // A new TextID is taken only when no existing text was reused; TextDesc and
                    // TextGroup are set here and kept out of the update below.
                    sSQL = "INSERT INTO tdWPTexts(TextID,TextDesc,TextGroup) VALUES(" +
                        lAct + ", " + Sys.Data.DataTools.gsStr2Sql(sTextDesc) + ", " + Sys.Data.DataTools.gsStr2Sql(sTextGroup) + ")";
                    Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    lNEW++;
                }
                else
                {
                    // Each text that is not skipped counts once in lNEW or lUpdated and once in
                    // lImported, so lImported = lNEW + lUpdated. Example: five nodes, one without
                    // TextGroup and two found by description with bOverwrite, give 4 imported, 2
                    // new and 2 updated.
                    lUpdated++;
                }

                // die Import-ID mit in die Tabelle einfügen
                String sStrWhere = "PortalID=" + lPortalID + " AND TypeID=3 AND OrigID=" + lTextID;
                // At most one text pair is written per portal and source TextID. A later import of
                // the same source text into the same portal keeps the first mapping, even if lAct
                // now differs.
                if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "RecordID", "tdWPImportIDs", sStrWhere, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
                    gbInsertImportID(oClientInfo, lPortalID, 3, lTextID, lAct);

                // jetzt noch die Generellen Informationen auswerten und in den Text einfügen
                oText = new Sys.Tools.DynamicObject();
                // Dates go through gdtCDate and users are copied as text. They are written by the
                // update below, which leaves out TextID, TextGroup and TextDesc.
                oText.set_Prop("CreationDate", Sys.Tools.DataTypeFunctions.gdtCDate(Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "CreationDate")));
                oText.set_Prop("ChangeDate", Sys.Tools.DataTypeFunctions.gdtCDate(Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "ChangeDate")));
                oText.set_Prop("TextDate", Sys.Tools.DataTypeFunctions.gdtCDate(Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "TextDate")));
                oText.set_Prop("CreationUser", Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "CreationUser"));
                oText.set_Prop("ChangeUser", Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, "ChangeUser"));

                sSQL = "";
                oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPTexts", "TextID=" + lAct,
                    "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // The expression can come back empty, in which case only the language-specific
                // content below changes.
                if (Sys.Data.DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oText, oRsTab, "TextID,TextGroup,TextDesc", ref sSQL))
                {
                    if (sSQL.bIsNotNullOrEmpty()) // it can be empty if you only want to overwrite language specific information!
                        Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPTexts", sSQL, "TextID=" + lAct);
                }
                lImported++;

                string sLanguage;
                string sDirectCall, sHeader;
                // For each language, the content row is created if missing and then every field is
                // overwritten. An absent XML field writes the empty default from msGetSubNodeText,
                // so existing content is replaced by it.
                foreach (Sys.Xml.XmlNode oLangNode in oNode.selectNodes("WPTextContents/WPTextContent"))
                {
                    sLanguage = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oLangNode, "LanguageID");
                    sDirectCall = msGetSubNodeText(oLangNode, "DirectCallName");
                    sHeader = msGetSubNodeText(oLangNode, "TextHeader");

                    sStrWhere = "TextID=" + lAct + " AND LanguageID=" + Sys.Data.DataTools.gsStr2Sql(sLanguage);

                    if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "TextID", "tdWPTextContents", sStrWhere, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
                    {
                        sSQL = "INSERT INTO tdWPTextContents(TextID,LanguageID)VALUES(" + lAct + ", " + Sys.Data.DataTools.gsStr2Sql(sLanguage) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }

                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPTextContents", "DirectCallName=" + Sys.Data.DataTools.gsStr2Sql(sDirectCall), sStrWhere);
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPTextContents", "TextHeader=" + Sys.Data.DataTools.gsStr2Sql(sHeader), sStrWhere);

                    Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPTextContents", "TextShort", msGetSubNodeText(oLangNode, "TextShort"), sStrWhere);
                    Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPTextContents", "TextLong", msGetSubNodeText(oLangNode, "TextLong"), sStrWhere);
                }

                // sTextGroup and sDirectCall are reused here for catalog name and description.
                // mCheckTextCatalog only creates a missing catalog, and the link row is inserted
                // once per text and catalog.
                foreach (Sys.Xml.XmlNode oCatNode in oNode.selectNodes("WPTextCatalogs/WPTextCatalog"))
                {
                    sTextGroup = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oCatNode, "CatalogName");
                    sDirectCall = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oCatNode, "CatalogDesc");

                    if (sTextGroup.bIsNullOrEmpty())
                        continue;

                    // Die Textkatalogbeschreibung an anpssen
                    mCheckTextCatalog(oClientInfo, sTextGroup, sDirectCall);

                    sStrWhere = "TextID=" + lAct + " AND CatalogName=" + Sys.Data.DataTools.gsStr2Sql(sTextGroup);

                    if (!Sys.Data.DataMethods.gbDBExists(oClientInfo, "TextID", "tdWPTextCatalogTexts", sStrWhere, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        sSQL = "INSERT INTO tdWPTextCatalogTexts(TextID,CatalogName)VALUES(" + lAct + ", " + Sys.Data.DataTools.gsStr2Sql(sTextGroup) + ")";
                        Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                    }
                }
            }

            // after import, adjust all imported ids!
            mbAdjustTextIDs(oClientInfo, lPortalID);

            // Resultat anzeigen
            string sMessage = Sys.Main.Dictionary.gsTranslate(oClientInfo, "$1 Texte importiert, davon $2 neu und $3 aktualisiert");
            // By this point mbAdjustTextIDs has remapped text references in the portal's elements.
            // $1, $2 and $3 in the translated template are replaced by the three counters, and the
            // message goes through oErrors, the channel this class uses for user messages.
            sMessage = Sys.Tools.StringFunctions.Replace(sMessage, "$1", lImported, true);
            sMessage = Sys.Tools.StringFunctions.Replace(sMessage, "$2", lNEW, true);
            sMessage = Sys.Tools.StringFunctions.Replace(sMessage, "$3", lUpdated, true);
            oClientInfo.oErrors.bAdd(sMessage);

            return false; // <== set to false so that the result message is displayed
        }

        /// <summary>
        /// for all elements in a portal check all texts that have a connection to an import id and update them...
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <returns></returns>
        private static bool mbAdjustTextIDs( Sys.Data.ClientInfo oClientInfo, int lPortalID)
        {
            // Zum Schluss noch alle Elemente durchgehen udn deren Properties entsprechend anpassen
            Sys.Data.FastRecordset oFRs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "PageID", "tdWPPages", "PortalID=" + lPortalID, "", "PageID", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Walks every page of the portal and every element on it. For each element, the
            // text-reference properties that tdWPImportAdjust lists with AdjustType 3 for the
            // element's type are checked.
            while (!oFRs.EOF)
            {
                Sys.Data.FastRecordset oFRe = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "PageID=" + oFRs[0].lValue, "", "ElementID", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!oFRe.EOF)
                {
                    // jetzt alle Properties durchgehen
                    int lElementID = oFRe[0].lValue;
                    int lElementType = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ElementType", "tdWPElements", "ElementID=" + lElementID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    Sys.Data.Recordset oRsTab = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "PropertyName",
                        "tdWPImportAdjust", "AdjustType=3 AND ElementType=" + lElementType, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // all Texts of this element type (check if a text has a import id included (which was used/imported by the last portal import) and adjust it...

                    while (!oRsTab.EOF)
                    {
                        // Properties already flagged by an earlier adjust are left alone, so a
                        // text the user changed after the first remap is not remapped again.
                        bool bAdjusted = mbPropertyWasAdjusted(oClientInfo, lElementID, oRsTab[0].sValue);
                        if (!bAdjusted) // do the following only if this is the fist adjust...
                        {
                            int lTextID = 0;
                            // The stored value is the current text ID. It is mapped through text
                            // pairs, which for texts fall back to pairs from any portal when this
                            // one has none.
                            int lPropElementID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "PropertyValue", "tdWPElementProperties", "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[0].sValue), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (lPropElementID != 0)
                            {
                                lTextID = mlGetNewID(oClientInfo, lPortalID, wfEnumWPImportIDTypes.wfImportIDText, lPropElementID);
                                if (lTextID != 0)
                                {
                                    // if text was changed by itself/or by the user, ImportIDAdjusted is set (if not set then write import ids to property)
                                    
                                    string PropertyValue;
                                    string TextDesc;

                                    PropertyValue = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdWPElementProperties", 
                                        "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[0].sValue+"_TextDesc"), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    TextDesc = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "TextDesc", "tdWPTexts", "TextID=" + lTextID,
                                        "",Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                    // Unlike gbAdjustElementIDs, an empty '_TextDesc' does not
                                    // block the remap here; only a non-empty description that
                                    // differs from the target's TextDesc, ignoring case, does.
                                    // Example: text described 'Footer' with property '' is
                                    // remapped and flagged; with property 'Header' it is not.
                                    if (PropertyValue.bIsNotNullOrEmpty() && Sys.Tools.StringFunctions.LCase(TextDesc) != Sys.Tools.StringFunctions.LCase(PropertyValue))
                                        lTextID = 0;
                                    else
                                        mSetPropertyAdjustedFlag(oClientInfo, lElementID, oRsTab[0].sValue);
                                }
                            }

                            // Writes the mapped ID only when a mapping survived the description
                            // check.
                            if (lTextID != 0)
                                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=" + Sys.Data.DataTools.gsStr2Sql(lTextID.ToString()), "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(oRsTab[0].sValue));
                        }
                        oRsTab.MoveNext();
                    }

                    oFRe.MoveNext();
                }                
                oFRs.MoveNext();
            }
            return true;
        }

        /// <summary>
        /// Extrahiert den Zip mit den Bildern des Portal-Backups in das images-Verzeichnis des Mandanten
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="sFileName"></param>
        /// <returns></returns>
        public static bool gbExtractImgZip(Sys.Data.ClientInfo oClientInfo, int lPortalID, string sFileName)
        {
            // The zip's full path is the image path with its last three characters removed,
            // followed by sFileName. The archive is extracted into the image path, and
            // gbExtractZip's result is returned as is.
            string sImagePath = UpdateTools.gsGetImgFilePath(oClientInfo, lPortalID);
            sFileName = Sys.Tools.StringFunctions.Left(sImagePath, Sys.Tools.StringFunctions.Len(sImagePath) - 3) + sFileName;

            if (Sys.Zip.ZipFunctions.gbExtractZip(oClientInfo, sFileName, ref sImagePath))
                return true;
            else
                return false;
        }

        /// <summary>
        /// delete existing framework folder
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <returns></returns>
        public static bool gbDeleteFramework(Sys.Data.ClientInfo oClientInfo, int lPortalID)
        {
            // When the portal has a framework name, that folder under the image path is deleted
            // with everything in it. On any exception the error is reported, false is returned and
            // the Framework column keeps its value.
            string sFrameworkName = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "Framework", "tdWPPortals", "PortalID=" + lPortalID, "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!String.IsNullOrEmpty(sFrameworkName))
            {
                string sImagePath = UpdateTools.gsGetImgFilePath(oClientInfo, lPortalID);

                DirectoryInfo di = new DirectoryInfo(sImagePath + "/" + sFrameworkName);
                try
                {
                    di.Delete(true);
                }
                catch (Exception e)
                {
                    oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen des aktuellen Framworks") + ": " + sFrameworkName + " (" + e.Message + ")");
                    return false;
                }
            }

            // Reached also when no framework was set, so the column always ends up NULL on
            // success.
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", "Framework= NULL", "PortalID=" + lPortalID);
            return true;
        }
        
        /// <summary>
        /// Returns a Dynamic Object to string for debug purpose (called on portal import if error happened)
        /// </summary>
        /// <param name="oDyn"></param>
        /// <returns></returns>
        public static string gsDynamicObjectToString(Sys.Tools.DynamicObject oDyn)
        {
            Sys.Tools.FastString oFStr = new Sys.Tools.FastString();
            oFStr.bAppend(Sys.Tools.StringFunctions.vbCrLf());
            oFStr.bAppend("---- Dynamic Object Props ----");
            oFStr.bAppend(Sys.Tools.StringFunctions.vbCrLf());

            Sys.Tools.DynamicObjectProperty oProp;
            // Each property is appended as 'name : value'. The entries follow one another with no
            // separator; only the header is framed by line breaks.
            for (int i = 0; i < oDyn.lPropertyCount; i++)
            {
                oProp = oDyn.get_oProperty(i);
                oFStr.bAppend(oProp.sName + " : " + oDyn.get_sProp(oProp.sName));
            }
            return oFStr.sString;
        }

        /// <summary>
        /// extract the zip folder to the framework portal folder.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sFileName"></param>
        /// <param name="lPortalID"></param>
        /// <param name="bCreateIncludes"></param>
        /// <returns>true if framework has been imported and extracted successfully</returns>
        public static bool gbImportFramework(Sys.Data.ClientInfo oClientInfo, string sFileName, int lPortalID, bool bCreateIncludes)
        {
            // an existing framework must be deleted first
            Sys.Data.FastRecordset ofrs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "PortalName,Framework", "tdWPPortals",
                "PortalID=" + lPortalID, "", "",Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // ofrs[1] is the Framework column. A non-empty value means a framework is installed,
            // so the import stops and the zip file stays in place; gbDeleteFramework must run
            // first to clear it.
            string sDelFWName = ofrs[1].sValue;
            if (!String.IsNullOrEmpty(sDelFWName))
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Das Framework kann nicht importiert werden, da es bereits ein Framework gibt") + ": " + sDelFWName);
                return false;
            }

            // extract zip portal folder to framework folder
            string sImgPath = UpdateTools.gsGetImgFilePath(oClientInfo, ofrs[0].sValue);

            // The image path is resolved by portal name (ofrs[0]) rather than by ID, and the
            // folder is created if missing so extraction has a target.
            DirectoryInfo di = new DirectoryInfo(sImgPath);
            if (!di.Exists)
                di.Create();

            // Same path rule as gbExtractImgZip: the image path loses its last three characters
            // and sFileName is appended.
            sFileName = Sys.Tools.StringFunctions.Left(sImgPath, Sys.Tools.StringFunctions.Len(sImgPath) - 3) + sFileName;

            // extract
            FileInfo fileInfo = new FileInfo(sFileName);
            // sDelFWName now takes the zip's file name without its extension, for example
            // 'theme.zip' gives 'theme'. This becomes the stored framework name and the folder
            // searched for includes. The name must contain a dot, or LastIndexOf returns -1 and
            // Substring throws.
            sDelFWName = fileInfo.Name.Substring(0, fileInfo.Name.LastIndexOf("."));

            string sDestFWPath = di.FullName;
            // The zip file is deleted whether extraction succeeds or fails.
            if (!Sys.Zip.ZipFunctions.gbExtractZip(oClientInfo, sFileName, ref sDestFWPath))
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo,"Das Framework kann nicht importiert werden. Die zip-Datei konnte nicht entpackt werden."));
                fileInfo.Delete(); // delete zip file                                
                return false;
            }

            fileInfo.Delete(); // delete zip file

            // add css and js files to portal includes!
            if (bCreateIncludes)
            {
                String sName = String.Empty;
                // Includes are searched in the folder named after the zip; if that folder does not
                // exist, GetFiles throws. Each .css file is added with false and each .js file
                // with true. Every path is made relative by removing the image path, turning
                // backslashes into slashes and trimming leading slashes, e.g.
                // '<img>\theme\css\a.css' gives 'theme/css/a.css'.
                di = new DirectoryInfo(di.FullName + "\\" + sDelFWName);
                foreach (var file in di.GetFiles("*.css", SearchOption.AllDirectories))
                {
                    sName = file.FullName.Replace(sImgPath, String.Empty).Replace("\\", "/").TrimStart(new char[] { '/' });
                    PortalFunctions.gbAddInclude(oClientInfo, false, lPortalID, sName);
                }

                foreach (var file in di.GetFiles("*.js", SearchOption.AllDirectories))
                {
                    sName = file.FullName.Replace(sImgPath, String.Empty).Replace("\\", "/").TrimStart(new char[] { '/' });
                    PortalFunctions.gbAddInclude(oClientInfo, true, lPortalID, sName);
                }
            }
            // The framework name is stored only after extraction and include creation have
            // finished.
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", "Framework=" + sDelFWName.gs2Sql(), "PortalID=" + lPortalID);

            return true;
        }

        #endregion

        #region Import-Session-Methods

        public static int glOpenImportSession(Sys.Data.ClientInfo oClientInfo, string sDesc)
        {
            // An ID above 0 in WebportalImportSessionID means a session is already open, and it is
            // returned unchanged, so nested imports share one session. There is no nesting count:
            // the first gbCloseImportSession call ends the session for every caller.
            int sessionID = Sys.Data.ClientValues.glGetClientValue(oClientInfo, "WebportalImportSessionID", 0);

            if (sessionID > 0)
            {
                if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                    oClientInfo.LogSysEvent("OpenImportSessoin: Session already open with id: " + sessionID);
                return sessionID;
            }

            int newItemID = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPImportSessions");
            // The row keeps the description and the current local time. gbAdjustElementIDs later
            // reads SessionDesc to decide the copy rule for overwrite IDs.
            string qry = "INSERT INTO tdWPImportSessions (SessionID, SessionDesc, SessionDate) VALUES (" + newItemID + "," + sDesc.gs2Sql() + "," + System.DateTime.Now.gs2Sql(true) + ")";
            Sys.Data.DataMethods2.glDBExecute(oClientInfo, qry);

            Sys.Data.ClientValues.gbSetClientValue(oClientInfo, "WebportalImportSessionID", newItemID);

            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                oClientInfo.LogSysEvent("OpenImportSessoin: New Session created, saved and set with ID: " + newItemID);
            
            return newItemID;
        }

        public static bool gbCloseImportSession(Sys.Data.ClientInfo oClientInfo)
        {

            if (Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                oClientInfo.LogSysEvent("Close Import Session!");

            // Only the client value is cleared; the tdWPImportSessions row and its ID pairs stay
            // in the database.
            Sys.Data.ClientValues.gbClearClientValue(oClientInfo, "WebportalImportSessionID");
            return true;
        }

        #endregion

        #region private Import Methods

        /// <summary>
        /// insert a new Import Id into the DB
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="lTypeID"></param>
        /// <param name="lOrigID"></param>
        /// <param name="lNewID"></param>
        /// <returns></returns>
        public static bool gbInsertImportID(Sys.Data.ClientInfo oClientInfo, int lPortalID, int lTypeID, int lOrigID, int lNewID)
        {
            // Each pair is stored with the portal and a numeric type; the callers in this class
            // use 0 for pages, 1 for elements, 2 for formats and 3 for texts. ImportSessionID is
            // added only while a session is open. Pairs written outside a session therefore never
            // match the session-filtered lookups in mlGetNewID.
            int importSessionID = Sys.Data.ClientValues.glGetClientValue(oClientInfo, "WebportalImportSessionID", 0);

            string columns = "RecordID, PortalID, TypeID, OrigID, NewID";
            string values = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdWPImportIDs") + ", " + lPortalID + ", " + lTypeID + "," + lOrigID + ", " + lNewID;
            

            if (importSessionID > 0)
            {
                columns += ", ImportSessionID";
                values += ", " + importSessionID;
            }
            
            string sSQL = "INSERT INTO tdWPImportIDs(" + columns + ") VALUES(" + values + ")";
            // Returns true only when the execute reports exactly one affected row.
            return Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL) == 1;
        }

        /// <summary>
        /// return new ID
        /// NOTE: if import session is open, then only this session ids are checked!
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="lType"></param>
        /// <param name="lOrigID"></param>
        /// <returns></returns>
        private static int mlGetNewID(Sys.Data.ClientInfo oClientInfo, int lPortalID, wfEnumWPImportIDTypes lType, int lOrigID)
        {
            int sessionID = Sys.Data.ClientValues.glGetClientValue(oClientInfo, "WebportalImportSessionID", 0);

            // Matches portal, type and source ID, plus the open session if there is one. Example:
            // page pair 12 to 845 stored in session 3 for portal 9 returns 845 while session 3 is
            // open. After the session is closed, the same lookup runs without the session filter.
            string sStr = "PortalID=" + lPortalID + " AND TypeID=" + (int)lType + " AND OrigID=" + lOrigID;

            if (sessionID > 0)
                sStr = sStr + " AND ImportSessionID = " + sessionID;

            // 0 is the default when nothing matches, and callers read it as 'no mapping'.
            int lid = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "NewID", "tdWPImportIDs", sStr, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // A hit is returned at once. Only a miss for a text reaches the fallback below.
            // Example: source text 42 was imported into portal 7 as 310, so a lookup for portal 9
            // without its own pair gives 310.
            if (lid != 0)
                return lid;

            // check if in the current portal is suchg a text with new id (used to get also a new id when connected to another portal)
            // if current portal already has a text called "Inhaltstitel", then this will be mapped when trying to import same name in another portal
            // altough in portal A it is a different text
            if (lType == wfEnumWPImportIDTypes.wfImportIDText)
                lid = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "NewID", "tdWPImportIDs", " TypeID=" + (int)lType + " AND OrigID=" + lOrigID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return lid;
        }

        /// <summary>
        /// Gibt den Wert eines SubNodes als String zurück
        /// </summary>
        /// <param name="oNode"></param>
        /// <param name="sSubNode"></param>
        /// <returns></returns>
        private static string msGetSubNodeText(Sys.Xml.XmlNode oNode, string sSubNode)
        {
            // A missing sub-node yields the empty default, which callers test with bIsNullOrEmpty;
            // the text is then XML-decoded.
            string s = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, sSubNode, "");
            return Sys.Xml.XmlFunctions.gsXMLDecode(s);
        }

        /// <summary>
        /// Legt die Textgruppe an, falls sie noch nicht vorhanden ist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sTextGroup"></param>
        private static void mCheckTextGroup(Sys.Data.ClientInfo oClientInfo, string sTextGroup)
        {
            // Creates the group with its name doubling as description; an existing group is left
            // untouched.
            if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "GroupName", "tdWPTextGroups", "GroupName=" + Sys.Data.DataTools.gsStr2Sql(sTextGroup), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
            {
                String sSQL = "INSERT INTO tdWPTextGroups(GroupName,GroupDesc) VALUES(" +
                    Sys.Data.DataTools.gsStr2Sql(sTextGroup) + ", " + Sys.Data.DataTools.gsStr2Sql(sTextGroup) + ")";
                Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            }
        }

        /// <summary>
        /// Legt den Textkatalog an, falls er noch nicht vorhanden ist
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sCatalogName"></param>
        /// <param name="sCatalogDesc"></param>
        private static void mCheckTextCatalog(Sys.Data.ClientInfo oClientInfo, string sCatalogName, string sCatalogDesc)
        {
            // An existing catalog keeps its stored description; sCatalogDesc is used only when the
            // catalog is created.
            if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "CatalogName", "tdWPTextCatalogs", "CatalogName=" + Sys.Data.DataTools.gsStr2Sql(sCatalogName), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
            {
                String sSQL = "INSERT INTO tdWPTextCatalogs(CatalogName,CatalogDesc) VALUES(" +
                    Sys.Data.DataTools.gsStr2Sql(sCatalogName) + ", " + Sys.Data.DataTools.gsStr2Sql(sCatalogDesc) + ")";
                Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
            }
        }


        /// <summary>
        /// Setzt für eine Element-Property das Adjust-Flag, wenn der enthaltene Text seit dem Import um geändert wurde.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lElementID"></param>
        /// <param name="sProperty"></param>
        private static void mSetPropertyAdjustedFlag(Sys.Data.ClientInfo oClientInfo, int lElementID, string sProperty)
        {
            // The flag is a companion row '<property>_ImportIDAdjusted' in tdWPElementProperties
            // with value -1. It is updated if present and inserted otherwise, so this method never
            // adds a second flag row for one property.
            string sWhere = "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(sProperty + "_ImportIDAdjusted");
            if (Sys.Data.DataMethods.gbDBExists(oClientInfo, "PropertyName", "tdWPElementProperties", sWhere, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=-1", sWhere);
            else
            {
                string sSql = "INSERT INTO tdWPElementProperties(ElementID,PropertyName,PropertyValue) VALUES(" +
                    lElementID + ", " + Sys.Data.DataTools.gsStr2Sql(sProperty + "_ImportIDAdjusted") + ",-1)";
                Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSql);
            }
        }

        /// <summary>
        /// Liefert zurück ob das Adjust-Flag für das Element/Property gesetzt wurde oder nicht
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lElementID"></param>
        /// <param name="sProperty"></param>
        /// <returns></returns>
        private static bool mbPropertyWasAdjusted(Sys.Data.ClientInfo oClientInfo, int lElementID, string sProperty)
        {
            string sWhere = "ElementID=" + lElementID + " AND PropertyName=" + Sys.Data.DataTools.gsStr2Sql(sProperty + "_ImportIDAdjusted");
            // Reads the companion row as a boolean, with false as the default when it is missing.
            // Both adjust paths take true to mean the property was already remapped and must be
            // left alone.
            return Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdWPElementProperties", sWhere, false, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }




        /// <summary>
        /// Importiert die Portal-Texte
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPortalID"></param>
        /// <param name="oNode"></param>
        private static bool gbImportPortalText(Sys.Data.ClientInfo oClientInfo, int lPortalID, Sys.Xml.XmlNode oNode)
        {
            string sTextname = msGetSubNodeText(oNode, "TextName");
            string sLanguage = msGetSubNodeText(oNode, "LanguageID");
            string sContent = msGetSubNodeText(oNode, "TextContent");
            string sContentLong = msGetSubNodeText(oNode, "TextContentLong");
            int lIncludePosition = 0;
            int lSortIndex = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "SortIndex"));
            lIncludePosition = Sys.Tools.DataTypeFunctions.glCInt(msGetSubNodeText(oNode, "IncludePosition"));
            // A row needs a TextName, but the method returns true either way. The memo update
            // filters on portal and text name only, not language, so the long content lands on
            // every row of that name in the portal, including other languages inserted earlier.
            if (sTextname.bIsNotNullOrEmpty())
            {
                String sSQL = "INSERT INTO tdWPPortalTexts(PortalID,TextName,LanguageID,TextContent,IncludePosition,SortIndex) VALUES(" +
                    lPortalID + ", " + Sys.Data.DataTools.gsStr2Sql(sTextname) + ", " + Sys.Data.DataTools.gsStr2Sql(sLanguage) + ", " + Sys.Data.DataTools.gsStr2Sql(sContent) + "," + lIncludePosition + "," + lSortIndex + ")";
                Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);
                if (sContentLong.bIsNotNullOrEmpty())
                    Sys.Data.DataMethods2.gbUpdateMemo(oClientInfo, "tdWPPortalTexts", "TextContentLong", sContentLong, "PortalID=" + lPortalID + " AND TextName=" + Sys.Data.DataTools.gsStr2Sql(sTextname));
            }
            return true;
        }

        /// <summary>
        /// Anzulegenden Userkatalog suchen bzw einen neuen anlegen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="sCatalogName"></param>
        /// <returns></returns>
        private static int mlGetUserCatalog(Sys.Data.ClientInfo oClientInfo, string sCatalogName)
        {
            // Finds a user catalog by name, or creates one whose description is its name. The new
            // or found CatalogID is used as GroupID in the rights rows.
            int lCatalog = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "CatalogID", "tdCMSUserCatalogs", "CatalogName=" + Sys.Data.DataTools.gsStr2Sql(sCatalogName), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Catalog nicht vorhanden, neu anlegen
            if (lCatalog != 0)
                return lCatalog;

            lCatalog = Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdCMSUserCatalogs");
            string sSQL = "INSERT INTO tdCMSUserCatalogs(CatalogID,CatalogName,CatalogDesc) VALUES(" + lCatalog + ", " + Sys.Data.DataTools.gsStr2Sql(sCatalogName) + ", " + Sys.Data.DataTools.gsStr2Sql(sCatalogName) + ")";
            Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

            return lCatalog;
        }
        #endregion
    }
}
