/*
 * Manages web portals across two stores. The portal's own rows (tdWPPortals, pages, formats,
 * texts) live in the current database. A registry row in tdWebPortals lives on the master data
 * source and is keyed by PortalID plus database name. A portal is created either by importing a
 * template's webportal.xml and image zip, or as a bare portal with a generated unique name. Saving
 * dialog values validates the direct name and updates both stores; on a rename it also rebuilds
 * stylesheets and copies the image folder. Deleting reuses page deletion, and the cache helpers
 * clear the cache table and the global memory cache per portal.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.FileObjects;
using dorrador.Sys;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class PortalFunctions
    {
        /// <summary>
        /// Save Portal Edit Dialog Fields
        /// </summary>

        public static Boolean gbSavePortalValues(ClientInfo oClientInfo, XmlDocument oXmlValues)
        {
            XmlNode oNode;
            DynamicObject oObj = new DynamicObject();
            Recordset rs;
            int lPortalID = 0;
            string sParam;
            string sPortalName = "";
            string sPortalDesc = "";
            string sLanguage = "";

            if (oXmlValues == null || oXmlValues.documentElement == null)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe"));
                return false;
            }

            // The "//" XPath finds DlgParams at any depth below the root.
            oNode = oXmlValues.documentElement.selectSingleNode("//DlgParams");
            if (oNode == null)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Parameter"));
                return false;
            }

            // txtPortalID carries the key. Every other field name loses its first three
            // characters, e.g. "txtPortalName" becomes property "PortalName" on oObj, and oObj
            // later drives the tdWPPortals update.
            foreach (XmlNode oSubNode in oNode.childNodes())
            {
                if (oSubNode.nodeName == "txtPortalID")
                    lPortalID = DataTypeFunctions.glCInt(oSubNode.text);
                else
                {
                    sParam = StringFunctions.Mid(oSubNode.nodeName, 4);
                    oObj.set_Prop(sParam, oSubNode.text);
                    if (sParam == "PortalName")
                        sPortalName = oSubNode.text;
                    if (sParam == "PortalDesc")
                        sPortalDesc = oSubNode.text;
                    if (sParam == "DefaultLanguage")
                        sLanguage = oSubNode.text;
                }
            }

            if (lPortalID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Auswerten der Parameter"));
                return false;
            }

            if (sPortalName.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Wert für den Direktnamen des Portals an."));
                return false;
            }

            // Der Direktname dient auch als Verzeichnisname der Portalbilder
            if (sPortalName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || sPortalName.Trim(' ', '.').Length == 0)
            {
                // Reached for names containing a character not allowed in file names, or names
                // made only of spaces and dots such as "..".
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Direktname des Portals enthält ungültige Zeichen."));
                return false;
            }

            string sWhere;

            // The name must be unused across the master registry, except by this portal's own
            // entry, which is the one with the same PortalID in the current database.
            sWhere = "PortalName=" + DataTools.gsStr2Sql(sPortalName) + " AND (PortalID<>" + lPortalID.ToString() + "OR DatabaseName<>" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + ")";
            if (DataMethods.gbDBExists(oClientInfo, "EntryID", "tdWebPortals", sWhere, PublicEnums.wfEnumDataSources.wfDataSourceMaster))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieser Direktname ist leider bereits vergeben, bitte wählen Sie einen anderen Namen aus."));
                return false;
            }

            Boolean bRebuildStylesheets = false;
            string sOldName;

            sOldName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWPPortals", "PortalID=" + lPortalID.ToString());
            // A rename is detected case-insensitively, so changing "Shop" to "shop" neither
            // rebuilds stylesheets nor copies images.
            if (StringFunctions.LCase(sPortalName) != StringFunctions.LCase(sOldName))
                bRebuildStylesheets = true;

            // Loads the stored row so gbBuildUpdateExpression can compare it with the dialog
            // values. SourceTemplateName and PortalID are left out of the SET list, and an empty
            // expression means no update is sent.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPPortals", "PortalID=" + lPortalID.ToString());
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Ursprungsdaten"));
                return false;
            }

            // Portal-Tabelle aktualisieren

            string sSQL;

            sSQL = "";
            DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oObj, rs, "SourceTemplateName, PortalID", ref sSQL);
            if (sSQL.bIsNotNullOrEmpty())
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPortals", sSQL, "PortalID=" + lPortalID.ToString());

            sWhere = "PortalID=" + lPortalID.ToString() + "AND DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false));
            int lEntryID;
            // The registry row may be absent. In that case a new EntryID is drawn from the master
            // data source and the row is inserted; otherwise name, description and language are
            // overwritten.
            lEntryID = DataMethods.glGetDBValue(oClientInfo, "EntryID", "tdWebPortals", sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            if (lEntryID == 0)
            {
                // Portaleintrag in tdWebPortals fehlt => anlegen
                lEntryID = RecordID.glGetNextRecordID(oClientInfo, "tdWebPortals", PublicEnums.wfEnumDataSources.wfDataSourceMaster);
                sSQL = "INSERT INTO tdWebPortals(EntryID,PortalName,PortalDesc,DatabaseName,DivisionNr,LanguageID,PortalID) VALUES(" + lEntryID.ToString() + ", " + DataTools.gsStr2Sql(sPortalName) + ", " + DataTools.gsStr2Sql(sPortalDesc) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + ", " + oClientInfo.oClientProperties.lDivisionNr + ", " + DataTools.gsStr2Sql(sLanguage) + ", " + lPortalID + ")";
                DataMethods2.glDBExecute(oClientInfo, sSQL, PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            }
            else
            {
                sSQL = "PortalName=" + DataTools.gsStr2Sql(sPortalName) + ",PortalDesc=" + DataTools.gsStr2Sql(sPortalDesc) + ",LanguageID=" + DataTools.gsStr2Sql(sLanguage);
                DataMethods2.glDBUpdate(oClientInfo, "tdWebPortals", sSQL, "EntryID=" + lEntryID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceMaster);
            }

            // Stylesheets are written after the database updates, so they are built with the new
            // name.
            if (bRebuildStylesheets)
            {
                StyleSheets.gbWriteElementsStylesheetFile(oClientInfo, lPortalID);
                StyleSheets.gbWritePortalStylesheetFile(oClientInfo, lPortalID);
            }

            // Bildverzeichnis unter dem neuen Namen bereitstellen
            if (bRebuildStylesheets)
            {
                // The image folder is copied from the old name's path to the new name's path; the
                // old folder stays where it is.
                string sSourcePath = UpdateTools.gsGetImgFilePath(oClientInfo, sOldName);
                string sTargetPath = UpdateTools.gsGetImgFilePath(oClientInfo, sPortalName);
                dorrador.Sys.FileObjects.FileSystem.CopyFolder(sSourcePath, sTargetPath);
            }

            return true;
        }

        /// <summary>
        /// Clears a portal's caches after an element edit, but only when the general property
        /// WebportalClearCacheOnEdit is set. With no portal given, the portal is looked up through
        /// the element's page. Returns false when the property is off or both IDs are 0.
        /// </summary>
        public static Boolean gbClearElementCacheOnEdit(ClientInfo oClientInfo, int lElementID, int lPortalID = 0)
        {
            if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalClearCacheOnEdit", false, 0, 0)) return false;
            if (lPortalID == 0 && lElementID == 0)
            {
                return false;
            }
            if (lPortalID == 0)
                lPortalID = DataMethods.glGetDBValue(oClientInfo, "P.PortalID", "tdWPElements E INNER JOIN tdWPPages P on P.PageID=E.PageID", "E.ElementID=" + lElementID.ToString());
            return gbClearPortalCache(oClientInfo, lPortalID);

        }
        /// <summary>
        /// Deletes tsTempWPCache rows for elements of type 191 on this portal's pages, then clears
        /// the in-memory entries. A negative ID skips the table delete but still clears the memory
        /// cache; 0 does nothing and returns false.
        /// </summary>
        public static Boolean gbClearPortalCache(ClientInfo oClientInfo, int lPortalID = 0)
        {
            if (lPortalID == 0) return false;

            if (lPortalID > 0)
                DataMethods2.glDBDelete(oClientInfo, "tsTempWPCache", " tsTempWPCache.ElementID IN "
                    + "(SELECT E.ElementID FROM tdWPElements E "
                    + " INNER JOIN tdWPPages P ON P.PageID=E.PageID "
                    + " WHERE E.ElementType = 191 AND P.PortalID = " + lPortalID + ")");

            gbClearGlobalCache(oClientInfo, lPortalID);
            return true;
        }

        //GLOBAL MEMORY CACHE------
        public static Boolean gbClearGlobalCache(ClientInfo oClientInfo, int lPortalID)
        {
            {
                // Removes the three per-portal WebPortal entries (ElementProps, ElementTexts,
                // PageParams) from the global memory cache, stored under the current database
                // name; the method always returns true.
                oClientInfo.oGlobalMemoryCache.gbClearValue(oClientInfo.oClientProperties.get_sCurrentDatabase(false), "WebPortal", "ElementProps", lPortalID.ToString());
                oClientInfo.oGlobalMemoryCache.gbClearValue(oClientInfo.oClientProperties.get_sCurrentDatabase(false), "WebPortal", "ElementTexts", lPortalID.ToString());
                oClientInfo.oGlobalMemoryCache.gbClearValue(oClientInfo.oClientProperties.get_sCurrentDatabase(false), "WebPortal", "PageParams", lPortalID.ToString());
                return true;
            }
        }

        /// <summary>
        /// Create new Portal and return
        /// </summary>

        public static int glCreateNewPortal(ClientInfo oClientInfo, string sTemplateName)
        {
            // Imports the portal from the named template folder under the application path, with
            // each logging step gated by UseWPImportLogging. Returns the new PortalID; if the
            // import returns 0, this returns 0 and no images are imported.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("::: Start WP Import Logging for TemplateName: " + sTemplateName + " :::", wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
            }

            string sTemplateFullPath = oClientInfo.sAppPath + @"\template\webportal\portals\" + sTemplateName;

            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("TemplateFullPath: " + sTemplateFullPath);
            }
            int lPortalID = Import.glImportPortal(oClientInfo, sTemplateFullPath + @"\webportal.xml");
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("::: END WP Import Logging for PortalID: " + lPortalID.ToString() + " :::");
            }
            if (lPortalID == 0) return 0;
            mImportPortalImages(oClientInfo, lPortalID, sTemplateFullPath);
            return lPortalID;
        }
        /// <summary>
        /// Looks up the template folder in tdWPPortalTemplates. A TemplateID of 0 or an empty
        /// TemplatePath falls back to creating a bare portal through the parameterless overload.
        /// </summary>
        public static int glCreateNewPortal(ClientInfo oClientInfo, int lTemplateID)
        {
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("::: Start WP Import Logging for TemplateID: " + lTemplateID.ToString() + " :::", wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
            }
            if (lTemplateID == 0) return glCreateNewPortal(oClientInfo);

            int lPortalID;
            string sTemplateFullPath;
            string sTemplatePath = DataMethods.gsGetDBValue(oClientInfo, "TemplatePath", "tdWPPortalTemplates", "TemplateID=" + lTemplateID.ToString());

            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("TemplatePath: " + sTemplatePath);
            }
            if (sTemplatePath.bIsNullOrEmpty()) return glCreateNewPortal(oClientInfo);

            sTemplateFullPath = oClientInfo.sAppPath + @"\template\webportal\portals\" + sTemplatePath;

            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("TemplateFullPath: " + sTemplateFullPath);
            }
            lPortalID = Import.glImportPortal(oClientInfo, sTemplateFullPath + @"\webportal.xml");
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
            {
                oClientInfo.LogSysEvent("::: END WP Import Logging for PortalID: " + lPortalID.ToString() + " :::");
            }
            if (lPortalID == 0) return 0;
            mImportPortalImages(oClientInfo, lPortalID, sTemplateFullPath);

            return lPortalID;
        }

        /// <summary>
        /// Acts only if the template folder holds webportalimg.zip. The zip is copied into the
        /// portal's image path with its last three characters cut off, then extracted by
        /// Import.gbExtractImgZip.
        /// </summary>
        private static void mImportPortalImages(ClientInfo oClientInfo, int lPortalID, string sPath)
        {
            // Imgzip importieren falls vorhanden
            if (dorrador.Sys.FileObjects.FileSystem.FileExists(sPath + @"\webportalimg.zip"))
            {
                string sTargetImgPath = UpdateTools.gsGetImgFilePath(oClientInfo, lPortalID);
                sTargetImgPath = StringFunctions.Left(sTargetImgPath, StringFunctions.Len(sTargetImgPath) - 3);
                dorrador.Sys.FileObjects.FileSystem.CopyFile(sPath + @"\webportalimg.zip", sTargetImgPath + @"\webportalimg.zip", true);
                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseWPImportLogging", false))
                {
                    oClientInfo.LogSysEvent("::: Extraction Img Zip for PortalID: " + lPortalID.ToString() + " and TargetFullPath: " + sTargetImgPath + " :::");
                }

                Import.gbExtractImgZip(oClientInfo, lPortalID, "webportalimg.zip");
            }
        }

        /// <summary>
        /// Inserts a bare portal with the next PortalID, a translated description such as "Neues
        /// Portal 7", a generated unique name and the client's current language. It then registers
        /// the portal in the master tdWebPortals with the current database and division number.
        /// </summary>
        public static int glCreateNewPortal(ClientInfo oClientInfo)
        {
            int lPortalID = RecordID.glGetNextRecordID(oClientInfo, "tdWPPortals");

            string sPortalDesc = Dictionary.gsTranslate(oClientInfo, "Neues Portal $1");
            sPortalDesc = StringFunctions.Replace(sPortalDesc, "$1", lPortalID, true);

            // The name is generated once before both inserts, so the portal row and the registry
            // row carry the same name.
            string sPortalName = msGetUniquePortalName(oClientInfo, lPortalID);
            string sSQL = "INSERT INTO tdWPPortals(PortalID,PortalDesc,PortalName,DefaultLanguage) " +
                "VALUES(" + lPortalID + ", " + DataTools.gsStr2Sql(sPortalDesc) + ", " + DataTools.gsStr2Sql(sPortalName) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentLanguage) + ")";

            DataMethods2.glDBExecute(oClientInfo, sSQL); // tdWPPortals

            // PortalConfig Eintragen
            int lPackID = 0;

            lPackID = RecordID.glGetNextRecordID(oClientInfo, "tdWebPortals", PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            sSQL = "INSERT INTO tdWebPortals(EntryID,PortalName,PortalDesc,DatabaseName,DivisionNr,LanguageID,PortalID) VALUES(" + lPackID + ", " + DataTools.gsStr2Sql(sPortalName) + ", " + DataTools.gsStr2Sql(sPortalDesc) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + ", " + oClientInfo.oClientProperties.lDivisionNr + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentLanguage) + ", " + lPortalID + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL, PublicEnums.wfEnumDataSources.wfDataSourceMaster); // tdWebPortals

            return lPortalID;
        }


        /// <summary>
        /// Delete Portal and all pages and elements, formats
        /// </summary>

        public static Boolean gbDeletePortal(ClientInfo oClientInfo, int lPortalID)
        {
            // Pages are deleted through PageFunctions.gbDeletePage, which also removes child pages
            // and elements. The method stops and returns false on the first page or format that
            // fails, and in that case the portal rows are not reached.
            FastRecordset rsFast;

            // Seiten löschen
            rsFast = DataMethods.gfrsGetFastRecordset(oClientInfo, "PageID", "tdWPPages", "PortalID=" + lPortalID.ToString());
            while (!rsFast.EOF)
            {
                if (!PageFunctions.gbDeletePage(oClientInfo, (int)rsFast[0].lValue))
                {
                    return false;
                }
                rsFast.MoveNext();
            } // while

            // Formate löschen
            rsFast = DataMethods.gfrsGetFastRecordset(oClientInfo, "FormatID", "tdWPFormats", "PortalID=" + lPortalID.ToString());
            while (!rsFast.EOF)
            {
                if (!EditTools.gbDeleteFormat(oClientInfo, (int)rsFast[0].lValue))
                {
                    return false;
                }
                rsFast.MoveNext();
            } // while


            // Portaleintrag aus tdWebPortals löschen
            DataMethods2.glDBDelete(oClientInfo, "tdWebPortals", "PortalID=" + lPortalID.ToString() + " AND DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)), PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            // tdWPImportIDs löschen
            DataMethods2.glDBDelete(oClientInfo, "tdWPImportIDs", "PortalID=" + lPortalID.ToString());

            // Portal löschen
            string sPortalName = DataMethods.gsGetDBValue(oClientInfo, "PortalName", "tdWPPortals", "PortalID=" + lPortalID.ToString());
            // The name was read just before this delete because it is still needed afterwards, to
            // remove WP_PortalName client values that match it.
            DataMethods2.glDBDelete(oClientInfo, "tdWPPortals", "PortalID=" + lPortalID.ToString());
            DataMethods2.glDBDelete(oClientInfo, "tdWPPortalDevices", "PortalID=" + lPortalID.ToString());

            // Portalnamen aus Clientvalues löschen
            DataMethods2.glDBDelete(oClientInfo, "tsClientValues", "ValueName='WP_PortalName' AND ClientValue like " + DataTools.gsStr2Sql(sPortalName), PublicEnums.wfEnumDataSources.wfDataSourceMaster);

            return true;
        }

        /// <summary>
        /// Adds a script or style include file as a portal text row. The text name is the prefix
        /// plus a five-digit counter one above the current maximum, e.g. a maximum of
        /// "StyleInclude_00007" gives "StyleInclude_00008". The sort index is one above the highest
        /// among that prefix's rows with IncludePosition 0.
        /// </summary>
        public static Boolean gbAddInclude(ClientInfo oClientInfo, Boolean bScript, int lPortalID, string sFileName)
        {
            string sPrefix;
            string sTextName;
            int lNr;
            
            sPrefix = bScript ? "ScriptInclude_" : "StyleInclude_";

            // Nächsten Textnamen ermitteln

            sTextName = DataMethods.gsGetDBValue(oClientInfo, "MAX(TextName)", "tdWPPortalTexts", "PortalID=" + lPortalID.ToString() + " AND TextName Like '" + sPrefix + "%'");

            if (sTextName.bIsNullOrEmpty())
                lNr = 0;
            else
                lNr = DataTypeFunctions.glCInt(StringFunctions.Split(sTextName, "_")[1]);
            // The counter comes from the part after the underscore, which works because each
            // prefix holds exactly one underscore.
            lNr += 1;

            sTextName = sPrefix + StringFunctions.Format((decimal)lNr, "00000");


            // Nächsten SortIndex ermitteln

            string sSql;
            int lSortIndex;

            lSortIndex = DataMethods.glGetDBValue(oClientInfo, "MAX(SortIndex)", "tdWPPortalTexts", "PortalID=" + lPortalID.ToString() + " AND TextName like '" + sPrefix + "%' AND IncludePosition=0");

            lSortIndex += 1;


            // Text-Record anlegen

            sSql = "INSERT INTO tdWPPortalTexts(PortalID, TextName, LanguageID, TextContentLong, SortIndex) " + 
                   "VALUES(" + lPortalID.ToString() + ", "+ DataTools.gsStr2Sql(sTextName) + ", '*', " + DataTools.gsStr2Sql(sFileName) + "," + 
                   lSortIndex.ToString() + ")";
            DataMethods2.glDBExecute(oClientInfo, sSql);

            return true;
        }

        /// <summary>
        /// Public wrapper around msGetUniquePortalName. With bOnlyDBName set, the candidate is the
        /// shortened database name alone, without the "Portal-" prefix or PortalID.
        /// </summary>
        public static string gsGetUniquePortalName(ClientInfo oClientInfo, int lPortalID, Boolean bOnlyDBName)
        {
            return msGetUniquePortalName(oClientInfo, lPortalID, bOnlyDBName);
        }
        /// <summary>
        /// Builds "Portal-&lt;db&gt;-&lt;PortalID&gt;" from the current database name, with a
        /// leading "wfuser_" in any case removed and at most 30 characters kept; e.g. "wfUser_Shop"
        /// and portal 5 give "Portal-Shop-5". While the master registry already holds the
        /// candidate, "-1", "-2" and so on are appended to the base name until a free one is found.
        /// </summary>
        private static string msGetUniquePortalName(ClientInfo oClientInfo, int lPortalID, Boolean bOnlyDBName = false)
        {
            string sUnique;
            string sName = string.Empty;
            int lIndex;
            string sDBName = string.Empty;

            sDBName = oClientInfo.oClientProperties.get_sCurrentDatabase(false);
            if (StringFunctions.LCase(StringFunctions.Left(sDBName, 7)) == "wfuser_")
                sDBName = StringFunctions.Mid(sDBName, 8);

            // Max 30 Zeichen des Datenbanknamens
            if (StringFunctions.Len(sDBName) > 30) sDBName = StringFunctions.Left(sDBName, 30);
            if (!bOnlyDBName) sName = "Portal-" + sDBName + "-" + lPortalID.ToString();
            else
                sName = sDBName;
            sUnique = sName;


            lIndex = 0;
            while (true)
            {
                if (!DataMethods.gbDBExists(oClientInfo, "EntryID", "tdWebPortals", "PortalName=" + DataTools.gsStr2Sql(sUnique), PublicEnums.wfEnumDataSources.wfDataSourceMaster))
                {
                    // Nicht gefunden
                    break;
                }
                else
                {
                    // Gefunden -> Versuchen mit Index + 1
                    lIndex += 1;
                    sUnique = sName + "-" + lIndex;
                    continue;
                }
            } // while

            return sUnique;
        }
    }
}
