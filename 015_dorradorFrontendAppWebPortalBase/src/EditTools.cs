/*
 * Stores and edits the content of web portal elements, pages and formats in database tables. It
 * covers element names, texts, properties and styles, ordering of sibling elements and pages,
 * deletion, copy and paste, and cloning formats between portals. Every method is static and works
 * through the ClientInfo passed in, which also collects translated error messages. Copy and paste
 * share state through client values: copy methods write the clipboard slots and glPasteElement
 * reads them. Paste operations open an import session before importing and close it afterwards.
 * Move operations renumber sibling indexes before swapping two neighbours.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    public class EditTools
    {
        #region *** Generelle Funktionen ****

        /// <summary>
        /// Rejects an empty name, then one failing mbCheckFormat, each time adding a translated
        /// error and returning false. Otherwise it writes ElementName, looks up the element's
        /// portal and regenerates that portal's element stylesheet file. It returns true without
        /// checking how many rows the update changed. For example, "Header_1" is stored, while
        /// "1Header" is refused because the first character must be a letter.
        /// </summary>
        public static bool gbSetElementName(ClientInfo oClientInfo, int lElementID, string sName)
        {
            // mbCheckFormat accepts an empty string because its loop never runs, and it would fail
            // on null at ToCharArray, so this check is what keeps both out.
            if (sName.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Namen an."));
                return false;
            }

            if (!mbCheckFormat(sName))
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte verwenden Sie keine Leerzeichen und keine Sonderzeichen im Namen."));
                return false;
            }


            string sWhere = "ElementID=" + lElementID.ToString();
            string sTable = "tdWPElements";
            string sData = "ElementName=" + DataTools.gsStr2Sql(sName);
            DataMethods2.glDBUpdate(oClientInfo, sTable, sData, sWhere);

            // The portal is looked up only after the name is written, so the stylesheet file is
            // regenerated after the new name is in the table.
            int lPortalID = UpdateTools.glGetElementPortalID(oClientInfo, lElementID);
            StyleSheets.gbWriteElementsStylesheetFile(oClientInfo, lPortalID);
            return true;
        }

        /// <summary>
        /// Follows the chain element to page to portal and returns the portal's DefaultLanguage.
        /// When that lookup yields an empty string, for example because the chain breaks, the
        /// result falls back to "D".
        /// </summary>
        public static string gsGetDefaultLanguage(ClientInfo oClientInfo, int lElementID)
        {
            string sLanguage;
            int lPageID = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPElements", "ElementID=" + lElementID.ToString());
            int lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lPageID.ToString());

            sLanguage = DataMethods.gsGetDBValue(oClientInfo, "DefaultLanguage", "tdWPPortals", "PortalID=" + lPortalID.ToString());
            if (sLanguage.bIsNullOrEmpty()) sLanguage = "D";

            return sLanguage;
        }

        /// <summary>
        /// Reads a single element text keyed by ElementID, TextName and LanguageID. bLong selects
        /// TextContentLong instead of TextContent. The read goes through the cached lookup and
        /// yields "" when no row matches.
        /// </summary>
        public static string gsGetElementText(ClientInfo oClientInfo, int lElementID, string sTextName, string sLanguage, bool bLong)
        {
            string sWhere;
            string sColumn;
            if (bLong) sColumn = "TextContentLong";
            else sColumn = "TextContent";

            sWhere = "ElementID=" + lElementID.ToString() + " AND TextName=" + DataTools.gsStr2Sql(sTextName) + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguage);
            string sTable = "tdWPElementTexts";

            string sValue = DataMethods.gsGetDBValueCache(oClientInfo, sColumn, sTable, sWhere, "");
            return sValue;
        }

        /// <summary>
        /// Page counterpart of gsGetElementText: same column choice and cached lookup, but keyed by
        /// PageID in tdWPPageTexts.
        /// </summary>
        public static string gsGetPageText(ClientInfo oClientInfo, int lPageID, string sTextName, string sLanguage, bool bLong)
        {
            string sWhere;
            string sColumn;
            if (bLong) sColumn = "TextContentLong";
            else sColumn = "TextContent";

            sWhere = "PageID=" + lPageID.ToString() + " AND TextName=" + DataTools.gsStr2Sql(sTextName) + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguage);
            string sTable = "tdWPPageTexts";

            string sValue = DataMethods.gsGetDBValueCache(oClientInfo, sColumn, sTable, sWhere, "");
            return sValue;
        }

        /// <summary>
        /// Stores a text in the portal's default language after passing it through
        /// gsTranslateUserLanguage. The language lookup repeats gsGetDefaultLanguage step by step,
        /// including the "D" fallback, and the write is delegated to gbSetElementText.
        /// </summary>
        public static bool gbSetElementTextTrans(ClientInfo oClientInfo, int lElementID, string sTextName, string sText, bool bLong = false)
        {
            int lPageID = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPElements", "ElementID=" + lElementID.ToString());
            int lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lPageID.ToString());
            string sLanguage;

            sLanguage = DataMethods.gsGetDBValue(oClientInfo, "DefaultLanguage", "tdWPPortals", "PortalID=" + lPortalID.ToString());
            if (sLanguage.bIsNullOrEmpty()) sLanguage = "D";

            sText = Sys.Main.Dictionary.gsTranslateUserLanguage(oClientInfo, sText);

            return gbSetElementText(oClientInfo, lElementID, sTextName, sText, sLanguage, bLong);
        }

        /// <summary>
        /// Upserts one element text for one language and returns true in every path. The existence
        /// check looks for a matching row for the element, text name and language. When none is
        /// found, a row holding only the key columns is inserted first. The chosen column is then
        /// filled either as a memo or through a plain update.
        /// </summary>
        public static bool gbSetElementText(ClientInfo oClientInfo, int lElementID, string sTextName, string sText, string sLanguage, bool bLong)
        {
            string sWhere;
            string sColumn;
            if (bLong) sColumn = "TextContentLong";
            else sColumn = "TextContent";

            sWhere = "ElementID=" + lElementID.ToString() + " AND TextName=" + DataTools.gsStr2Sql(sTextName) + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguage);
            string sTable = "tdWPElementTexts";
            string sData;

            // Without this insert the following update or memo write would match no row, and the
            // text would be silently dropped for a new text name or language.
            if (!DataMethods.gbDBExists(oClientInfo, sColumn, sTable, sWhere))
            {
                sData = "INSERT INTO tdWPElementTexts(ElementID,TextName,LanguageID)  VALUES (" + lElementID.ToString() + ", " + DataTools.gsStr2Sql(sTextName) + ", " + DataTools.gsStr2Sql(sLanguage) + ") ";
                DataMethods2.glDBExecute(oClientInfo, sData);
            }


            // Long texts go through gbUpdateMemo, while short ones use a normal column update.
            if (bLong) DataMethods2.gbUpdateMemo(oClientInfo, sTable, sColumn, sText, sWhere);
            else
            {
                // The non-long branch always writes TextContent, which is the column chosen above
                // when bLong is false.
                sData = "TextContent=" + DataTools.gsStr2Sql(sText);
                DataMethods2.glDBUpdate(oClientInfo, sTable, sData, sWhere);
            }

            return true;
        }

        /// <summary>
        /// Page counterpart of gbSetElementText. It uses the same insert-then-update upsert on
        /// tdWPPageTexts, keyed by PageID, TextName and LanguageID, and it returns true in every
        /// path.
        /// </summary>
        public static bool gbSetPageText(ClientInfo oClientInfo, int lPageID, string sTextName, string sText, string sLanguage, bool bLong)
        {
            string sWhere;
            string sColumn;
            if (bLong) sColumn = "TextContentLong";
            else sColumn = "TextContent";

            sWhere = "PageID=" + lPageID.ToString() + " AND TextName=" + DataTools.gsStr2Sql(sTextName) + " AND LanguageID=" + DataTools.gsStr2Sql(sLanguage);
            string sTable = "tdWPPageTexts";
            string sData;

            if (!DataMethods.gbDBExists(oClientInfo, sColumn, sTable, sWhere))
            {
                sData = "INSERT INTO tdWPPageTexts(PageID,TextName,LanguageID)  VALUES (" + lPageID.ToString() + ", " + DataTools.gsStr2Sql(sTextName) + ", " + DataTools.gsStr2Sql(sLanguage) + ") ";
                DataMethods2.glDBExecute(oClientInfo, sData);
            }


            if (bLong) DataMethods2.gbUpdateMemo(oClientInfo, sTable, sColumn, sText, sWhere);
            else
            {
                sData = "TextContent=" + DataTools.gsStr2Sql(sText);
                DataMethods2.glDBUpdate(oClientInfo, sTable, sData, sWhere);
            }

            return true;
        }

        /// <summary>
        /// Deletes every row of the given property name for the element and returns true whether or
        /// not a row existed.
        /// </summary>
        public static bool gbDeleteElementProperty(ClientInfo oClientInfo, int lElementID, string sPropertyName)
        {
            string sWhere;

            sWhere = "ElementID=" + lElementID.ToString() + " AND PropertyName=" + DataTools.gsStr2Sql(sPropertyName);
            string sTable = "tdWPElementProperties";

            DataMethods2.glDBDelete(oClientInfo, sTable, sWhere);

            return true;
        }

        /// <summary>
        /// The condition has no LanguageID, so this removes the text in all languages at once.
        /// </summary>
        public static bool gbDeleteElementText(ClientInfo oClientInfo, int lElementID, string sTextName)
        {
            string sWhere;

            sWhere = "ElementID=" + lElementID.ToString() + " AND TextName=" + DataTools.gsStr2Sql(sTextName);
            string sTable = "tdWPElementTexts";

            DataMethods2.glDBDelete(oClientInfo, sTable, sWhere);

            return true;
        }

        /// <summary>
        /// Uncached read of one property value. It yields "" when the element has no such property.
        /// </summary>
        public static string gsGetElementPropertyValue(ClientInfo oClientInfo, int lElementID, string sPropertyName)
        {
            string sWhere;
            string sColumn = "PropertyValue";

            sWhere = "ElementID=" + lElementID.ToString() + " AND PropertyName=" + DataTools.gsStr2Sql(sPropertyName);
            string sTable = "tdWPElementProperties";

            string sValue = DataMethods.gsGetDBValue(oClientInfo, sColumn, sTable, sWhere, "");
            return sValue;
        }

        /// <summary>
        /// Upserts a property value: it inserts the element and name row when missing, then sets
        /// PropertyValue. An empty property name returns false before any database access. After
        /// the write it raises the "SetWPElementPropertyValue" after-event for the element. The
        /// event's data object carries the element ID, property name and new value.
        /// </summary>
        public static bool gbSetElementPropertyValue(ClientInfo oClientInfo, int lElementID, string sPropertyName, string sPropertyValue)
        {
            if (sPropertyName.bIsNullOrEmpty()) return false;

            string sWhere;
            string sColumn = "PropertyValue";

            sWhere = "ElementID=" + lElementID.ToString() + " AND PropertyName=" + DataTools.gsStr2Sql(sPropertyName);
            string sTable = "tdWPElementProperties";
            string sData;

            if (!DataMethods.gbDBExists(oClientInfo, sColumn, sTable, sWhere))
            {
                sData = "INSERT INTO tdWPElementProperties(ElementID,PropertyName)  VALUES (" + lElementID.ToString() + ", " + DataTools.gsStr2Sql(sPropertyName) + ") ";
                DataMethods2.glDBExecute(oClientInfo, sData);
            }

            sData = "PropertyValue=" + DataTools.gsStr2Sql(sPropertyValue);
            DataMethods2.glDBUpdate(oClientInfo, sTable, sData, sWhere);
            // The event is raised only after the update, so handlers see the stored value.
            DynamicObject oLogData = new DynamicObject();
            oLogData.set_Prop("ElementID", lElementID);
            oLogData.set_Prop("PropertyName", sPropertyName);
            oLogData.set_Prop("PropertyValue", sPropertyValue);

            Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "Webportal", "SetWPElementPropertyValue", lElementID.ToString(), oLogData);

            return true;
        }

        /// <summary>
        /// Upserts one style entry of an element, keyed by element, StyleTag and SubName. An empty
        /// sStyleContent ends with the matching row deleted, including a row just inserted by the
        /// existence check. As a result, an empty value always leaves no entry behind, and the
        /// method returns true in every path.
        /// </summary>
        public static bool gbSetElementStyleValue(ClientInfo oClientInfo, int lElementID, string sStyleTag, string sStyleContent, string sSubName)
        {
            string sWhere;
            string sColumn = "StyleContent";
            // A missing sub name is stored as "*", so calls without a sub name all share that
            // single key.
            if (sSubName.bIsNullOrEmpty()) sSubName = "*";

            sWhere = "ElementID=" + lElementID.ToString() + " AND StyleTag=" + DataTools.gsStr2Sql(sStyleTag) + " AND SubName=" + DataTools.gsStr2Sql(sSubName);
            string sTable = "tdWPElementStyles";
            string sData;

            if (!DataMethods.gbDBExists(oClientInfo, sColumn, sTable, sWhere))
            {
                sData = "INSERT INTO tdWPElementStyles(ElementID,SubName,StyleTag)  VALUES (" + lElementID.ToString() + ", " + DataTools.gsStr2Sql(sSubName) + ", " + DataTools.gsStr2Sql(sStyleTag) + ") ";
                DataMethods2.glDBExecute(oClientInfo, sData);
            }

            // Deleting on empty content keeps the table free of rows with blank style content for
            // this key.
            if (sStyleContent.bIsNullOrEmpty()) DataMethods2.glDBDelete(oClientInfo, sTable, sWhere);
            else
            {
                sData = sColumn + "=" + DataTools.gsStr2Sql(sStyleContent);
                DataMethods2.glDBUpdate(oClientInfo, sTable, sData, sWhere);
            }

            return true;
        }

        /// <summary>
        /// Format counterpart of gbSetElementStyleValue without a sub name. It does the same
        /// insert-if-missing and then either deletes the row on empty content or updates it.
        /// </summary>
        public static bool gbSetFormatStyleValue(ClientInfo oClientInfo, int lFormatID, string sStyleTag, string sStyleContent)
        {
            string sWhere;
            string sColumn = "StyleContent";

            sWhere = "FormatID=" + lFormatID.ToString() + " AND StyleTag=" + DataTools.gsStr2Sql(sStyleTag);
            string sTable = "tdWPFormatStyles";
            string sData;

            if (!DataMethods.gbDBExists(oClientInfo, sColumn, sTable, sWhere))
            {
                sData = "INSERT INTO tdWPFormatStyles(FormatID,StyleTag)  VALUES (" + lFormatID.ToString() + ", " + DataTools.gsStr2Sql(sStyleTag) + ") ";
                DataMethods2.glDBExecute(oClientInfo, sData);
            }

            if (sStyleContent.bIsNullOrEmpty()) DataMethods2.glDBDelete(oClientInfo, sTable, sWhere);
            else
            {
                sData = sColumn + "=" + DataTools.gsStr2Sql(sStyleContent);
                DataMethods2.glDBUpdate(oClientInfo, sTable, sData, sWhere);
            }

            return true;
        }

        #endregion


        #region *** Funktionen für das Element Outline ****

        /// <summary>
        /// Creates a new element on a page and returns its ID, or 0 after adding an error. A parent
        /// that is not a container is replaced by that parent's own parent, so the element lands
        /// beside it. The type's element object must be creatable. The new element gets the next
        /// record ID, the next sibling index and the name InitialName plus ID. For example, an
        /// InitialName of "Text" and ID 42 give "Text42". The row is inserted before the object's
        /// bOnInsertNewElement hook runs, and the element cache is cleared on success.
        /// </summary>
        public static int glInsertNewElement(ClientInfo oClientInfo, int lPageID, int lParentElementID, int lElementTypeID)
        {
            int lElementID = 0;

            if (lPageID == 0)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Seite zum Einfügen"));
                return 0;
            }


            // A parent ID of 0 means the element goes to the top level of the page, so no
            // container check is done.
            if (lParentElementID != 0)
            {
                if (!Base.Toolfunctions.gbIsContainer(oClientInfo, lParentElementID)) lParentElementID = Base.Toolfunctions.glGetParentElement(oClientInfo, lParentElementID);
            }

            Base.WPElement oNewElement = Base.Toolfunctions.goGetNewElementObject(oClientInfo, lElementTypeID);
            if (oNewElement == null)
            {
                // The generic message is added only when no error text exists yet, so a more
                // specific message from the element factory is not buried.
                if (oClientInfo.oErrors.sErrText().bIsNullOrEmpty()) oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen des neuen Elements"));
                return 0;
            }

            // The new element goes after its current last sibling, so if the highest sibling index
            // is 3 the new index is 4.
            int lIndex = 1 + Base.Toolfunctions.glGetMaxElementIndex(oClientInfo, lPageID, lParentElementID);

            lElementID = RecordID.glGetNextRecordID(oClientInfo, "tdWPElements");
            string sName = DataMethods.gsGetDBValue(oClientInfo, "InitialName", "tdWPElementTypes", "TypeID=" + lElementTypeID.ToString());
            sName += lElementID.ToString();
            string sData;

            // ID and name are set on the object before the hook runs, so the hook can work with
            // the stored element.
            oNewElement.lElementID = lElementID;
            oNewElement.sElementName = sName;

            sData = "INSERT INTO tdWPElements (ElementID,PageID,ElementType,ElementName,ParentElement,ElementIndex) ";
            sData += "VALUES(" + lElementID.ToString() + ", " + lPageID.ToString() + ", " + lElementTypeID.ToString() + ", " + DataTools.gsStr2Sql(sName) + ", " + lParentElementID.ToString() + ", " + lIndex.ToString() + ")";
            DataMethods2.glDBExecute(oClientInfo, sData);

            // The hook runs after the tdWPElements row exists, so initial values it writes can
            // refer to the new element ID.
            if (!oNewElement.bOnInsertNewElement(oClientInfo))
            {
                if (oClientInfo.oErrors.sErrText().bIsNullOrEmpty()) oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Initialwerte für das neue Element"));
                return 0;
            }


            PortalFunctions.gbClearElementCacheOnEdit(oClientInfo, lElementID, 0);
            return lElementID;
        }

        /// <summary>
        /// Clears the element cache once, while the element's row still exists, then starts the
        /// recursive delete at depth 0.
        /// </summary>
        public static bool gbDeleteElement(ClientInfo oClientInfo, int lElementID)
        {
            PortalFunctions.gbClearElementCacheOnEdit(oClientInfo, lElementID, 0);
            return gbDeleteElement(oClientInfo, lElementID, 0);
        }

        /// <summary>
        /// Deletes an element and its whole subtree, children first. It reads the element type,
        /// raises the "WPElementDelete" before-event, recurses into each child and deletes the
        /// element's picture lists, properties, texts and row. It then raises the after-event with
        /// the same log data. A child returning false stops the delete and returns false, leaving
        /// the current element in place.
        /// </summary>
        public static bool gbDeleteElement(ClientInfo oClientInfo, int lElementID, int lSubCount)
        {
            // Depth cap: at nesting level 201 the call returns true without deleting anything, so
            // the parent still deletes its own rows.
            if (lSubCount > 200) return true;

            DynamicObject oLogData;
            // The type is read before any row is removed, so both the before and after events
            // carry it.
            int lElementTypeID = DataMethods.glGetDBValue(oClientInfo, "ElementType", "tdWPElements", "ElementID=" + lElementID.ToString());
            oLogData = new DynamicObject();
            oLogData.set_Prop("ElementID", lElementID); oLogData.set_Prop("ElementTypeID", lElementTypeID);

            Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Webportal", "WPElementDelete", lElementID.ToString(), oLogData);

            FastRecordset oSub = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "ParentElement=" + lElementID.ToString());
            while (!oSub.EOF)
            {
                if (!gbDeleteElement(oClientInfo, oSub[0].lValue, lSubCount + 1)) return false;
                oSub.MoveNext();
            }

            string sWhere;

            sWhere = "ElementID=" + lElementID.ToString();
            // Dependent rows are removed before the tdWPElements row that they refer to by
            // ElementID.
            DataMethods2.glDBDelete(oClientInfo, "tdWPPictureLists", sWhere);
            DataMethods2.glDBDelete(oClientInfo, "tdWPElementProperties", sWhere);
            DataMethods2.glDBDelete(oClientInfo, "tdWPElementTexts", sWhere);
            DataMethods2.glDBDelete(oClientInfo, "tdWPElements", sWhere);

            Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "Webportal", "WPElementDelete", lElementID.ToString(), oLogData);

            return true;
        }

        /// <summary>
        /// Deletes a format and all references to it, then returns true. First it removes WPFormat
        /// properties pointing at the format. Next it removes WPFormatExt properties of any element
        /// left without a WPFormat property. It then deletes device-specific formats of the same
        /// name in the same portal together with their styles. Finally it deletes default-format
        /// links, style rows and the format row itself.
        /// </summary>
        public static bool gbDeleteFormat(ClientInfo oClientInfo, int lFormatID)
        {
            string sWhere;

            //Stylesheet aus referenzierten Elementen entfernen
            sWhere = "PropertyName='WPFormat' AND PropertyValue=" + lFormatID.ToString();
            DataMethods2.glDBDelete(oClientInfo, "tdWPElementProperties", sWhere);

            // This condition is not limited to the deleted format: it removes every WPFormatExt
            // property in the table whose element has no WPFormat property.
            sWhere = "PropertyName='WPFormatExt' AND NOT EXISTS(SELECT * FROM tdWPElementProperties p2 ";
            sWhere += " WHERE(p2.ElementID = tdWPElementProperties.ElementID) " +
                "   AND p2.PropertyName='WPFormat')";
            DataMethods2.glDBDelete(oClientInfo, "tdWPElementProperties", sWhere);

            sWhere = "FormatID=" + lFormatID.ToString();

            // Portal and name are read before the format row is deleted, because the
            // device-variant cleanup needs both.
            int lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPFormats", sWhere);
            string sFormatName = DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", sWhere);
            // Device variants are only looked for when the name and a positive portal ID were
            // found.
            if (sFormatName.bIsNotNullOrEmpty() && lPortalID > 0)
            {
                string sDevicewhere = "FormatName=" + sFormatName.gs2Sql() + " AND PortalID=" + lPortalID.ToString() + " AND DeviceName <> '' AND DeviceName IS NOT NULL";
                // Style rows are removed while the device format rows still exist, because the
                // subquery selects their FormatIDs from tdWPFormats.
                DataMethods2.glDBDelete(oClientInfo, "tdWPFormatStyles", "FormatID IN (SELECT FormatID from tdWPFormats WHERE " + sDevicewhere + ")");
                DataMethods2.glDBDelete(oClientInfo, "tdWPFormats", sDevicewhere);
            }

            //Referenzen in der Default-Tabelle löschen
            DataMethods2.glDBDelete(oClientInfo, "tdWPDefaultFormats", sWhere);

            //Formateigeschaftenreferenzen in tdWPFormatStyles löschen
            DataMethods2.glDBDelete(oClientInfo, "tdWPFormatStyles", sWhere);

            //Formate in tdWPFormats löschen
            DataMethods2.glDBDelete(oClientInfo, "tdWPFormats", sWhere);

            return true;
        }



        /// <summary>
        /// Swaps an element with the nearest sibling above it. It returns false when the element is
        /// missing or already first. For siblings A(1), B(2) and C(3), moving C finds B because B
        /// has the highest index below 3. The swap gives C index 2 and B index 3. Only the swapped
        /// sibling's cache entry is cleared here.
        /// </summary>
        public static bool gbMoveUpElement(ClientInfo oClientInfo, int lElementID)
        {
            // Indexes are renumbered to 1..n first. With gaps or duplicate values, a sibling
            // sharing the element's index would never match the strict "<" test, and the swap
            // could skip it.
            gbRecreateElementIndex(oClientInfo, lElementID);

            int lParentElement;
            int lIndex;
            int lPageID;
            string sWhere;
            Recordset rsInfo = DataMethods.grsGetDBRecordset(oClientInfo, "PageID,ElementIndex,ParentElement", "tdWPElements", "ElementID=" + lElementID.ToString());
            if (rsInfo.EOF) return false;

            lParentElement = rsInfo["ParentElement"].lValue;
            lIndex = rsInfo["ElementIndex"].lValue;
            lPageID = rsInfo["PageID"].lValue;

            // Top-level elements are siblings by page and a null or 0 parent. Nested elements are
            // siblings by their shared parent alone.
            if (lParentElement == 0) sWhere = "PageID=" + lPageID.ToString() + " AND (ParentElement IS NULL OR ParentElement=0)";
            else sWhere = "ParentElement=" + lParentElement.ToString();
            // ORDER BY is appended to the condition, so the nearest lower index comes first in the
            // result that glGetDBValue reads.
            sWhere = sWhere + " AND ElementIndex<" + lIndex.ToString() + " ORDER BY ElementIndex DESC";

            int lUpElement = DataMethods.glGetDBValue(oClientInfo, "ElementID", "tdWPElements", sWhere);
            if (lUpElement != 0)
            {
                int lUpIndex = DataMethods.glGetDBValue(oClientInfo, "ElementIndex", "tdWPElements", "ElementID=" + lUpElement.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=" + lUpIndex.ToString(), "ElementID=" + lElementID.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=" + lIndex.ToString(), "ElementID=" + lUpElement.ToString());
                PortalFunctions.gbClearElementCacheOnEdit(oClientInfo, lUpElement, 0);

                return true;
            }


            return false;
        }

        /// <summary>
        /// Mirror of gbMoveUpElement. It takes the sibling with the smallest index above the
        /// element and swaps with it. For A(1), B(2) and C(3), moving A down gives A index 2 and B
        /// index 1. It returns false when the element is last or missing.
        /// </summary>
        public static bool gbMoveDownElement(ClientInfo oClientInfo, int lElementID)
        {
            gbRecreateElementIndex(oClientInfo, lElementID);

            int lParentElement;
            int lIndex;
            int lPageID;
            string sWhere;
            Recordset rsInfo = DataMethods.grsGetDBRecordset(oClientInfo, "PageID,ElementIndex,ParentElement", "tdWPElements", "ElementID=" + lElementID.ToString());
            if (rsInfo.EOF) return false;

            lParentElement = rsInfo["ParentElement"].lValue;
            lIndex = rsInfo["ElementIndex"].lValue;
            lPageID = rsInfo["PageID"].lValue;

            if (lParentElement == 0) sWhere = "PageID=" + lPageID.ToString() + " AND (ParentElement IS NULL OR ParentElement=0)";
            else sWhere = "ParentElement=" + lParentElement.ToString();
            // Ascending order makes the nearest higher index come first.
            sWhere = sWhere + " AND ElementIndex>" + lIndex.ToString() + " ORDER BY ElementIndex";

            int lDownElement = DataMethods.glGetDBValue(oClientInfo, "ElementID", "tdWPElements", sWhere);
            if (lDownElement != 0)
            {
                int lDownIndex = DataMethods.glGetDBValue(oClientInfo, "ElementIndex", "tdWPElements", "ElementID=" + lDownElement.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=" + lDownIndex.ToString(), "ElementID=" + lElementID.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=" + lIndex.ToString(), "ElementID=" + lDownElement.ToString());
                PortalFunctions.gbClearElementCacheOnEdit(oClientInfo, lDownElement, 0);
                return true;
            }


            return false;
        }

        /// <summary>
        /// Renumbers the element's siblings, including itself, to 1, 2, 3 and so on in their
        /// current ElementIndex order. For example, indexes 2, 5, 5, 9 become 1, 2, 3, 4. It
        /// returns false only when the element row is not found.
        /// </summary>
        public static bool gbRecreateElementIndex(ClientInfo oClientInfo, int lElementID)
        {
            string sWhere;
            FastRecordset rs;
            int lIndex = 0;

            rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "PageID,ParentElement", "tdWPElements", "ElementID=" + lElementID.ToString());
            if (rs.EOF) return false;

            // Columns are read by position, so index 0 is PageID and index 1 is ParentElement, as
            // listed in the select.
            int lParentElement = rs[1].lValue;
            int lPageID = rs[0].lValue;

            if (lParentElement == 0) sWhere = "PageID=" + lPageID.ToString() + " AND (ParentElement IS NULL OR ParentElement=0)";
            else sWhere = "ParentElement=" + lParentElement.ToString();

            // The re-query reuses rs for the sibling list, ordered by ElementIndex, and each
            // sibling is then updated one row at a time.
            rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", sWhere, "", "ElementIndex");
            while (!rs.EOF)
            {
                lIndex++;
                DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=" + lIndex.ToString(), "ElementID=" + rs[0].lValue.ToString());
                rs.MoveNext();
            }

            return true;
        }




        /// <summary>
        /// Page counterpart of gbMoveUpElement. It renumbers the sibling pages, finds the nearest
        /// lower PageIndex under the same parent or at portal top level, and swaps the two indexes.
        /// No cache is cleared, and it returns false when the page is missing or first.
        /// </summary>
        public static bool gbMoveUpPage(ClientInfo oClientInfo, int lPageID)
        {
            gbRecreatePageIndex(oClientInfo, lPageID);

            int lParentPage;
            int lPortalID;
            int lIndex;
            string sWhere;
            Recordset rsInfo = DataMethods.grsGetDBRecordset(oClientInfo, "PageIndex,ParentPage,PortalID", "tdWPPages", "PageID=" + lPageID.ToString());
            if (rsInfo.EOF) return false;

            lParentPage = rsInfo["ParentPage"].lValue;
            lIndex = rsInfo["PageIndex"].lValue;
            lPortalID = rsInfo["PortalID"].lValue;

            if (lParentPage == 0) sWhere = "PortalID=" + lPortalID.ToString() + " AND (ParentPage IS NULL OR ParentPage=0)";
            else sWhere = "ParentPage=" + lParentPage.ToString();
            sWhere = sWhere + " AND PageIndex<" + lIndex.ToString() + " ORDER BY PageIndex DESC";

            int lUpPage = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPPages", sWhere);
            if (lUpPage != 0)
            {
                int lUpIndex = DataMethods.glGetDBValue(oClientInfo, "PageIndex", "tdWPPages", "PageID=" + lUpPage.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "PageIndex=" + lUpIndex.ToString(), "PageID=" + lPageID.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "PageIndex=" + lIndex.ToString(), "PageID=" + lUpPage.ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Page counterpart of gbMoveDownElement. It swaps with the sibling page that has the next
        /// higher PageIndex, and returns false when the page is missing or last.
        /// </summary>
        public static bool gbMoveDownPage(ClientInfo oClientInfo, int lPageID)
        {
            gbRecreatePageIndex(oClientInfo, lPageID);

            int lParentPage;
            int lPortalID;
            int lIndex;
            string sWhere;
            Recordset rsInfo = DataMethods.grsGetDBRecordset(oClientInfo, "PageIndex,ParentPage,PortalID", "tdWPPages", "PageID=" + lPageID.ToString());
            if (rsInfo.EOF) return false;

            lParentPage = rsInfo["ParentPage"].lValue;
            lIndex = rsInfo["PageIndex"].lValue;
            lPortalID = rsInfo["PortalID"].lValue;

            if (lParentPage == 0) sWhere = "PortalID=" + lPortalID.ToString() + " AND (ParentPage IS NULL OR ParentPage=0)";
            else sWhere = "ParentPage=" + lParentPage.ToString();
            sWhere = sWhere + " AND PageIndex>" + lIndex.ToString() + " ORDER BY PageIndex";

            int lDownPage = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPPages", sWhere);
            if (lDownPage != 0)
            {
                int lDownIndex = DataMethods.glGetDBValue(oClientInfo, "PageIndex", "tdWPPages", "PageID=" + lDownPage.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "PageIndex=" + lDownIndex.ToString(), "PageID=" + lPageID.ToString());
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "PageIndex=" + lIndex.ToString(), "PageID=" + lDownPage.ToString());
                return true;
            }

            return false;
        }

        /// <summary>
        /// Renumbers the page's siblings to consecutive indexes. Pages with no parent are siblings
        /// within the portal. Ties in PageIndex are broken by PageID. For example, pages 7 (index
        /// 2), 3 (index 2) and 9 (index 0) become 9→1, 3→2 and 7→3.
        /// </summary>
        public static bool gbRecreatePageIndex(ClientInfo oClientInfo, int lPageID)
        {
            int lPortalID;
            int lParentPage;
            string sWhere;
            FastRecordset rs;

            lParentPage = DataMethods.glGetDBValue(oClientInfo, "ParentPage", "tdWPPages", "PageID=" + lPageID.ToString());
            // The portal ID is only needed for top-level pages, so it is read only in that case.
            if (lParentPage == 0)
            {
                lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lPageID.ToString());
                sWhere = "PortalID=" + lPortalID.ToString() + " AND (ParentPage=0 OR ParentPage IS NULL)";
            }
            else sWhere = "ParentPage=" + lParentPage.ToString();

            int lIndex = 0;
            rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "PageID", "tdWPPages", sWhere, "", "PageIndex,PageID");
            while (!rs.EOF)
            {
                lIndex++;
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", "PageIndex=" + lIndex.ToString(), "PageID=" + rs[0].lValue.ToString());
                rs.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Makes each of the page's names unique per language within the portal by appending "-1",
        /// "-2" and so on. Each candidate is built from the original name. So if "About" and
        /// "About-1" are taken by other pages in the portal, the entry becomes "About-2".
        /// </summary>
        private static void mForceUnquiePageName(ClientInfo oClientInfo, int lPageID, int lPortalID)
        {
            FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "EntryID,PageName,LanguageID", "tdWPPageNames", "PageID=" + lPageID.ToString(),"");
            while (!rs.EOF)
            {
                int lEntryID = rs[0].lValue;
                string sName = rs[1].sValue;
                string sLanguage = rs[2].sValue;

                // Other pages are limited to those of the given portal through a subquery on
                // tdWPPages.
                string sPortalWhere = "PageID IN (SELECT PageID from tdWPPages WHERE PortalID= " + lPortalID.ToString() + ")";

                int i = 0;

                while (DataMethods.gbDBExists(oClientInfo, "1", "tdWPPageNames",
                                              "PageName=" + sName.gs2Sql() +
                                              " AND LanguageID=" + sLanguage.gs2Sql() +
                                               " AND PageID <> " + lPageID.ToString() +
                                              "  AND " + sPortalWhere))
                {
                    i++;
                    // The suffix is built from the original name each time, not added to the
                    // previous candidate, so names never become "About-1-2".
                    sName = rs[1].sValue + "-" + i.ToString();
                }

                // Only changed, non-blank names are written, so entries that were already unique
                // cause no update.
                if (!string.IsNullOrWhiteSpace(sName) && sName != rs[1].sValue)
                {
                    DataMethods2.glDBUpdate(oClientInfo, "tdWPPageNames", "PageName=" + sName.gs2Sql(), "EntryID=" + lEntryID.ToString());
                }

                rs.MoveNext();
            }
        }

        /// <summary>
        /// Copies a page by exporting it to XML and importing that XML into the target portal
        /// inside an import session. The new page is placed under lTargetPageID and its names are
        /// made unique in the target portal. For each element of the source page, the matching new
        /// element is found through the session's import ID mapping, and its format references are
        /// cloned for the target portal. It returns the new page ID, or 0 after a parse error.
        /// </summary>
        public static int glPastePage(ClientInfo oClientInfo, int lSourcePageID, int lTargetPageID, int lTargetPortalID)
        {
            string sXML = Export.gsGetPageXML(oClientInfo, lSourcePageID);
            Sys.Xml.XmlDocument xDoc = new Sys.Xml.XmlDocument();

            // Parsing happens before the import session opens, so this early return leaves no
            // session to close.
            if (!xDoc.loadXML(sXML))
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehlern beim Lesen der kopierten Seite") + ": " + xDoc.parseError.reason);
                return 0;
            }

            int lSessionID = Import.glOpenImportSession(oClientInfo, "Paste Page (PageID " + lSourcePageID.ToString() + ")");
            int lNewPageID = 0;

            Import.gbImportPage(oClientInfo, lTargetPortalID, xDoc.documentElement, ref lNewPageID);

            FastRecordset rsInfo = DataMethods.gfrsGetFastRecordset(oClientInfo, "ParentPage, InheritsLayout, InheritContainer", "tdWPPages", "PageID=" + lSourcePageID.ToString());
            string sData;

            // When the source page already sits under the target parent, its inheritance settings
            // are kept. Otherwise InheritsLayout is reset to 0 and InheritContainer to Null for
            // the new location.
            if (!rsInfo.EOF && rsInfo[0].lValue == lTargetPageID) sData = "InheritsLayout=" + rsInfo[1].lValue + ", InheritContainer=" + rsInfo[2].lValue.ToString() + ", ParentPage=" + lTargetPageID.ToString();
            else sData = "InheritsLayout=0, InheritContainer=Null, ParentPage=" + lTargetPageID.ToString();

            DataMethods2.glDBUpdate(oClientInfo, "tdWPPages", sData, "PageID=" + lNewPageID.ToString());
            mForceUnquiePageName(oClientInfo, lNewPageID, lTargetPortalID);


            //Copy tdWPElementProperty  (WPFormat)
            int lSourcePortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lSourcePageID.ToString());

            // The second column is a correlated subquery: the highest NewID recorded in this
            // import session and target portal with TypeID=1 whose OrigID is this source element's
            // ID.
            FastRecordset oElementRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID, (SELECT MAX(NewID) FROM tdWPImportIDs WHERE ImportSessionID=" + lSessionID.ToString()
                + " AND  PortalID=" + lTargetPortalID.ToString() + " AND TypeID=1 AND OrigID=ElementID) ", "tdWPElements", "PageID=" + lSourcePageID.ToString());
            while (!oElementRS.EOF)
            {
                // Both portal IDs are passed explicitly, so gbCloneAllFormatsByElementID needs no
                // per-element portal lookups.
                gbCloneAllFormatsByElementID(oClientInfo, oElementRS[0].lValue, oElementRS[1].lValue, lTargetPortalID, lSourcePortalID);
                oElementRS.MoveNext();
            }

            // The session is closed only after the mapping loop, which filters on its session ID.
            Import.gbCloseImportSession(oClientInfo);
            return lNewPageID;
        }


        /// <summary>
        /// Puts a single element's export XML into the "WebPortalClipboardElement" client value.
        /// This replaces any "Multi" marker, so the next paste takes the single-element path.
        /// </summary>
        public static bool gbCopyElement(ClientInfo oClientInfo, int lElementID)
        {
            string sXML = Export.gsGetElementXML(oClientInfo, lElementID);
            ClientValues.gbSetClientValue(oClientInfo, "WebPortalClipboardElement", sXML);

            return true;
        }

        /// <summary>
        /// Builds the nested XML for the element and its descendants and stores it through the
        /// string overload.
        /// </summary>
        public static bool gbCopyElementWithChilds(ClientInfo oClientInfo, int lElementID)
        {
            string sXML = gsGetElementWithChildsXML(oClientInfo, lElementID);
            return gbCopyElementWithChilds(oClientInfo, sXML);
        }

        /// <summary>
        /// Stores the marker "Multi" in the single slot and the nested XML in the
        /// "WebPortalClipboardElements" slot. glPasteElement reads the marker to choose the
        /// multi-element path.
        /// </summary>
        public static bool gbCopyElementWithChilds(ClientInfo oClientInfo, string sXML)
        {
            ClientValues.gbSetClientValue(oClientInfo, "WebPortalClipboardElement", "Multi");
            ClientValues.gbSetClientValue(oClientInfo, "WebPortalClipboardElements", sXML);

            return true;
        }

        /// <summary>
        /// Produces nested XML of the form &lt;Root&gt;&lt;ChildElement&gt;element
        /// XML&lt;ChildElement&gt;…&lt;/ChildElement&gt;&lt;/ChildElement&gt;&lt;/Root&gt;, with
        /// one ChildElement per element in the subtree.
        /// </summary>
        public static string gsGetElementWithChildsXML(ClientInfo oClientInfo, int lElementID)
        {
            FastString osXML = new FastString();

            osXML.bAppend("<Root>");
            mAppendElementXml(oClientInfo, lElementID, osXML);
            osXML.bAppend("</Root>");

            return osXML.sString;
        }

        /// <summary>
        /// Appends one ChildElement holding the element's export XML, followed by its children's
        /// ChildElements in ElementIndex order. Keeping that order matters because paste appends
        /// each child as the last sibling in turn, which recreates the original order.
        /// </summary>
        private static void mAppendElementXml(ClientInfo oClientInfo, int lElementID, FastString osXml)
        {
            osXml.bAppend("<ChildElement>");
            osXml.bAppend(Export.gsGetElementXML(oClientInfo, lElementID));

            FastRecordset rsChild = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "ParentElement=" + lElementID.ToString(), "", "ElementIndex");
            while (!rsChild.EOF)
            {
                mAppendElementXml(oClientInfo, rsChild[0].lValue, osXml);
                rsChild.MoveNext();
            }


            osXml.bAppend("</ChildElement>");
        }

        /// <summary>
        /// Moves an element relative to a target and returns "OK;" or a translated error message. A
        /// target element ID of 0 means the page's top level and forces AsChild. AsChild into an
        /// element whose type is not a container is refused. Over and Under shift the target's
        /// siblings to open a slot, while AsChild appends after the highest index. The element's
        /// descendants are then moved to the new page, and the target's cache entry is cleared.
        /// </summary>
        public static string gsRepositionElement(ClientInfo oClientInfo, int lElementID, int lTargetElementID, int lTargetElementPageID, wfEnumElementInsertPosition wfInsertPosition)
        {
            if (lTargetElementID == 0 && lTargetElementPageID == 0) return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des übergeordeten Elements");

            wfEnumElementInsertPosition wfInsertPos = wfInsertPosition;
            // Without a target element there is no sibling to sit over or under, so the only
            // possible position is as a top-level child of the page.
            if (wfInsertPos != wfEnumElementInsertPosition.AsChild && lTargetElementID == 0) wfInsertPos = wfEnumElementInsertPosition.AsChild;

            if (lTargetElementID > 0 && wfInsertPos == wfEnumElementInsertPosition.AsChild &&
                !DataMethods.gbGetDBValue(oClientInfo, "IsContainer", "tdWPElementTypes ET INNER JOIN tdWPElements E ON E.ElementType=ET.TypeID", "E.ElementID=" + lTargetElementID.ToString(), false))
            {
                return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Einfügen als Child nicht möglich!<br>Das ausgewählte Element ist kein Containerelement und kann somit keine Childs haben.");
            }


            int lPageID = lTargetElementPageID;
            // The page is taken from the target element when there is one, so lTargetElementPageID
            // only matters for top-level placement.
            if (lTargetElementID > 0) lPageID = DataMethods.glGetDBValue(oClientInfo, "PageID", "tdWPElements", "ElementID=" + lTargetElementID.ToString());

            string sUpdate = "PageID=" + lPageID.ToString();
            int lElementIndex = 0;
            int lParentElement = DataMethods.glGetDBValue(oClientInfo, "ParentElement", "tdWPElements", "ElementID=" + lTargetElementID.ToString());

            switch (wfInsertPos)
            {
                case wfEnumElementInsertPosition.Over:
                    lElementIndex = DataMethods.glGetDBValue(oClientInfo, "ElementIndex", "tdWPElements", "ElementID=" + lTargetElementID.ToString());
                    // Over: the moved element takes the target's index and the target and later
                    // siblings move up by one. If the target has index 3, siblings at 3 and 4
                    // become 4 and 5, and the element gets 3 with the target's parent.
                    DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex = ElementIndex + 1", "PageID=" + lPageID.ToString() + " AND ElementIndex >= " + lElementIndex.ToString() + " AND ParentElement=" + lParentElement.ToString());
                    sUpdate = sUpdate + ", ElementIndex=" + lElementIndex.ToString() + ", ParentElement=" + lParentElement.ToString();
                    break;

                case wfEnumElementInsertPosition.Under:
                    // Under: the slot starts one past the target. With the target at 3, siblings
                    // from 4 upward shift by one and the element takes 4.
                    lElementIndex = DataMethods.glGetDBValue(oClientInfo, "ElementIndex", "tdWPElements", "ElementID=" + lTargetElementID.ToString());
                    lElementIndex++;
                    DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex = ElementIndex + 1", "PageID=" + lPageID.ToString() + " AND ElementIndex >= " + lElementIndex.ToString() + " AND ParentElement=" + lParentElement.ToString());
                    sUpdate = sUpdate + ", ElementIndex=" + lElementIndex.ToString() + ", ParentElement=" + lParentElement.ToString();
                    break;

                case wfEnumElementInsertPosition.AsChild:
                    // Without a target element, the maximum is taken over all elements of the
                    // page, not only top-level ones.
                    if (lTargetElementID > 0) lElementIndex = DataMethods.glGetDBValue(oClientInfo, "MAX(ElementIndex)", "tdWPElements", "PageID=" + lPageID.ToString() + " AND ParentElement=" + lTargetElementID.ToString(), 0);
                    else lElementIndex = DataMethods.glGetDBValue(oClientInfo, "MAX(ElementIndex)", "tdWPElements", "PageID=" + lPageID.ToString(), 0);
                    lElementIndex++;
                    sUpdate = sUpdate + ", ElementIndex=" + lElementIndex.ToString() + ", ParentElement=" + lTargetElementID.ToString();
                    break;

                default:
                    return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Position");
            }

            // Exactly one updated row is required; any other count returns the insert error and
            // skips the descendant and cache steps.
            if (DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", sUpdate, "ElementID=" + lElementID.ToString()) != 1)
                return Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Einfügen des Elements");

            // Children keep their parent link but carry their own PageID, so every descendant is
            // set to the new page.
            mChangePageID(oClientInfo, lElementID, lPageID);
            PortalFunctions.gbClearElementCacheOnEdit(oClientInfo, lTargetElementID, 0);
            return "OK;";
        }


        /// <summary>
        /// Sets the PageID of all direct children with one update, then recurses into each child so
        /// that the whole subtree follows. An element without children returns at once.
        /// </summary>
        private static void mChangePageID(ClientInfo oClientInfo, int lParentElementID, int lNewPageID)
        {
            FastRecordset rsChild = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "ParentElement=" + lParentElementID.ToString());
            if (rsChild.EOF) return;

            DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "PageID=" + lNewPageID.ToString(), "ParentElement=" + lParentElementID.ToString());

            while (!rsChild.EOF)
            {
                mChangePageID(oClientInfo, rsChild[0].lValue, lNewPageID);
                rsChild.MoveNext();
            }
        }

        /// <summary>
        /// Returns true when the target is the element itself or lies anywhere below it. It walks
        /// upward from the target through ParentElement. For example, with element 5 and target 12,
        /// where 12's parent is 8 and 8's parent is 5, the result is true. Reaching a parent of 0
        /// returns false.
        /// </summary>
        public static bool gbIsTargetElementInOwnHirachi(ClientInfo oClientInfo, int lElementID, int lTargetElementID)
        {
            if (lElementID == lTargetElementID) return true;

            int lParentElementID = DataMethods.glGetDBValue(oClientInfo, "ParentElement", "tdWPElements", "ElementID=" + lTargetElementID.ToString());

            if (lParentElementID == 0) return false;

            return gbIsTargetElementInOwnHirachi(oClientInfo, lElementID, lParentElementID);
        }

        /// <summary>
        /// Pastes the clipboard into the page under lParentElementID and returns the new element
        /// ID, or 0. An empty clipboard or a page without a portal adds an error before any session
        /// is opened. After the session opens, each exit path closes it. A single element is
        /// imported, set as the last child of the resolved parent, and the siblings are renumbered.
        /// "Multi" content is passed to mlPasteElementMulti.
        /// </summary>
        public static int glPasteElement(ClientInfo oClientInfo, int lParentElementID, int lPageID)
        {
            string sXML;
            int lNewElementID;
            int lPortalID;
            Sys.Xml.XmlDocument xDoc = new Sys.Xml.XmlDocument();

            sXML = ClientValues.gsGetClientValue(oClientInfo, "WebPortalClipboardElement");
            if (sXML.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Kein Element in der Zwischenablage"));
                return 0;
            }


            lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWPPages", "PageID=" + lPageID.ToString());
            if (lPortalID == 0)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehlern beim Ermitteln des Portals"));
                return 0;
            }

            Import.glOpenImportSession(oClientInfo, "Past Element");

            //Parent Element holen
            if (!Base.Toolfunctions.gbIsContainer(oClientInfo, lParentElementID)) lParentElementID = Base.Toolfunctions.glGetParentElement(oClientInfo, lParentElementID);


            // "Multi" is the marker written by gbCopyElementWithChilds; the actual XML is in the
            // second client value.
            if (sXML == "Multi")
            {
                lNewElementID = mlPasteElementMulti(oClientInfo, lParentElementID, lPageID, lPortalID);
                Import.gbCloseImportSession(oClientInfo);
                return lNewElementID;
            }

            if (!xDoc.loadXML(sXML))
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehlern beim Lesen des kopierten Elements") + ": " + xDoc.parseError.reason);
                Import.gbCloseImportSession(oClientInfo);
                return 0;
            }


            lNewElementID = Import.glImportElement(oClientInfo, lPortalID, lPageID, xDoc.documentElement);
            if (lNewElementID == 0)
            {
                Import.gbCloseImportSession(oClientInfo);
                return 0;
            }

            // Setting 99999 and renumbering places the pasted element after every sibling whose
            // index is below 99999.
            DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=99999, ParentElement=" + lParentElementID.ToString(), "ElementID=" + lNewElementID.ToString());
            gbRecreateElementIndex(oClientInfo, lNewElementID);

            Import.gbCloseImportSession(oClientInfo);
            return lNewElementID;
        }


        /// <summary>
        /// Loads the multi-element clipboard XML and pastes the first ChildElement under the root,
        /// together with its nested children. It returns the top pasted element's ID, or 0 after a
        /// parse error, and leaves closing the session to the caller.
        /// </summary>
        private static int mlPasteElementMulti(ClientInfo oClientInfo, int lParentElementID, int lPageID, int lPortalID)
        {
            string sXML;

            Sys.Xml.XmlDocument xDoc = new Sys.Xml.XmlDocument();

            sXML = ClientValues.gsGetClientValue(oClientInfo, "WebPortalClipboardElements");


            if (!xDoc.loadXML(sXML))
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehlern beim Lesen der kopierten Elemente") + ": " + xDoc.parseError.reason);
                return 0;
            }

            Sys.Xml.XmlNode xChildElement;
            Sys.Xml.XmlNode xRoot = xDoc.documentElement;

            xChildElement = xRoot.selectSingleNode("ChildElement");
            return mlPasteElementMultiChild(oClientInfo, lParentElementID, lPageID, lPortalID, xChildElement);
        }

        /// <summary>
        /// Imports the node's WPElement, appends it as the last child of lParentElementID, then
        /// recurses into nested ChildElement nodes with the new ID as their parent. A node without
        /// WPElement, or a failed import, returns 0 for that node only. Failures of nested children
        /// do not change the returned ID.
        /// </summary>
        private static int mlPasteElementMultiChild(ClientInfo oClientInfo, int lParentElementID, int lPageID, int lPortalID, Sys.Xml.XmlNode oNode)
        {
            int lNewElementID;

            Sys.Xml.XmlNode xWPElement = oNode.selectSingleNode("WPElement");
            if (xWPElement == null) return 0;

            lNewElementID = Import.glImportElement(oClientInfo, lPortalID, lPageID, xWPElement);
            if (lNewElementID == 0) return 0;

            DataMethods2.glDBUpdate(oClientInfo, "tdWPElements", "ElementIndex=99999, ParentElement=" + lParentElementID.ToString(), "ElementID=" + lNewElementID.ToString());
            gbRecreateElementIndex(oClientInfo, lNewElementID);

            foreach (Sys.Xml.XmlNode xElement in oNode.selectNodes("ChildElement"))
            {
                mlPasteElementMultiChild(oClientInfo, lNewElementID, lPageID, lPortalID, xElement);
            }

            return lNewElementID;
        }

        /// <summary>
        /// Reads a sub-node's text with "" as default and returns it XML-decoded.
        /// </summary>
        private static string msGetSubNodeText(Sys.Xml.XmlNode oNode, string sSubNode)
        {
            string sValue = Sys.Xml.XmlFunctions.gsGetXMLSubNodeText(oNode, sSubNode, "");
            return Sys.Xml.XmlFunctions.gsXMLDecode(sValue);
        }

        /// <summary>
        /// Reads the "WPPastElementIDs" client value as a semicolon-separated list of new element
        /// IDs. For each positive ID, it finds the original element in tdWPImportIDs for the target
        /// portal and clones that element's format references onto the new one. For example,
        /// "12;15;" handles 12 and 15 and skips the empty last piece when it converts to 0. It
        /// returns true in every path.
        /// </summary>
        public static bool gbCloneFormatByElementCopyXML(ClientInfo oClientInfo, int lTargetPortal)
        {
            string sIDs = ClientValues.gsGetClientValue(oClientInfo, "WPPastElementIDs", "");
            if (!string.IsNullOrEmpty(sIDs))
            {
                string[] asIDs = sIDs.Split(';');
                int lNewElementID;
                int lOrigElementID;

                foreach (string s in asIDs)
                {
                    lNewElementID = Sys.Tools.DataTypeFunctions.glCInt(s);
                    if (lNewElementID > 0)
                    {
                        lOrigElementID = DataMethods.glGetDBValue(oClientInfo, "OrigID", "tdWPImportIDs", "NewID=" + lNewElementID.ToString() + " AND PortalID=" + lTargetPortal.ToString());
                        if (lOrigElementID > 0) gbCloneAllFormatsByElementID(oClientInfo, lOrigElementID, lNewElementID);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds all descendants of the parent to the list in depth-first pre-order, so each child
        /// is followed by its own subtree. The parent itself is not added.
        /// </summary>
        private static bool mbGetAllChildElementIDs(ClientInfo oClientInfo, int lParentElementID, ref List<int> listElementIDs)
        {
            FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ElementID", "tdWPElements", "ParentElement=" + lParentElementID.ToString());
            while (!rs.EOF)
            {
                listElementIDs.Add(rs[0].lValue);
                mbGetAllChildElementIDs(oClientInfo, rs[0].lValue, ref listElementIDs);
                rs.MoveNext();
            }

            return true;
        }


        /// <summary>
        /// Re-points the format references of a cut element and all its descendants to formats of
        /// the target portal, in place, so source and target element IDs are the same. Nothing
        /// happens when the element is already in the target portal.
        /// </summary>
        public static bool gbCloneFormatsForCuttetElement(ClientInfo oClientInfo, int lSourceElementID, int lTargetPortalID)
        {
            int lSourcePortalID = DataMethods.glGetDBValue(oClientInfo, "P.PortalID", "tdWPElements E INNER JOIN tdWPPages P on P.PageID=E.PageID", "E.ElementID=" + lSourceElementID.ToString());
            if (lSourcePortalID == lTargetPortalID) return true;

            List<int> listIDs = new List<int>();
            listIDs.Add(lSourceElementID);
            mbGetAllChildElementIDs(oClientInfo, lSourceElementID, ref listIDs);

            foreach (int id in listIDs)
            {
                gbCloneAllFormatsByElementID(oClientInfo, id, id, lTargetPortalID,lSourcePortalID);
            }

            return true;
        }

        /// <summary>
        /// For each WPFormat property of the source element that holds a positive value, this finds
        /// or creates the format of the same name in the target portal. It then writes that
        /// format's ID and name into the target element's property and its "Ext" companion. Portal
        /// IDs are looked up when not given, and the method returns false if either stays 0. For
        /// example, WPFormat=17 named "Title" becomes WPFormat=40 and WPFormatExt='Title' when
        /// portal 2 has "Title" as format 40.
        /// </summary>
        public static bool gbCloneAllFormatsByElementID(ClientInfo oClientInfo, int lSourceElementID, int lTargetElementID, int lDirektTargetPortalID = 0, int lDirektSourcePortalID = 0)
        {
            Sys.Data.FastRecordset rs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo,
                                       "PropertyName,PropertyValue", "tdWPElementProperties",
                                       "ElementID=" + lSourceElementID.ToString() + " AND PropertyName like '%Format%'");

            string sProp;
            int lSourceFormatID;
            int lTargetPortalID = lDirektTargetPortalID;
            int lSourcePortalID = lDirektSourcePortalID;

            if (lTargetPortalID == 0 && lTargetElementID > 0) lTargetPortalID = UpdateTools.glGetElementPortalID(oClientInfo, lTargetElementID);
            if (lSourcePortalID == 0  && lSourceElementID > 0) lSourcePortalID = UpdateTools.glGetElementPortalID(oClientInfo, lSourceElementID);
            if (lTargetPortalID == 0 || lSourcePortalID == 0) return false;

            while (!rs.EOF)
            {
                sProp = rs[0].sValue;
                // The LIKE filter also returns names such as WPFormatExt; only names starting with
                // WPFormat and not ending with Ext are processed.
                if (sProp.StartsWith("WPFormat") && !sProp.EndsWith("Ext"))
                {
                    lSourceFormatID = rs[1].lValue;
                    if (lSourceFormatID > 0)
                    {
                        int lTargetFormatID = glGetFormatByName(oClientInfo, lSourceFormatID, lSourcePortalID, lTargetPortalID);

                        // A missing format is copied first, followed by its device variants whose
                        // DeviceName is also configured in tdWPPortalDevices for the target
                        // portal.
                        if (lTargetFormatID == 0)
                        {
                            //Format muss erstellt werden!
                            lTargetFormatID = glCopyFormat(oClientInfo, lSourceFormatID, lTargetPortalID);

                            Sys.Data.FastRecordset srsDevices = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "FormatID, DeviceName", "tdWPFormats",
                                "PortalID = " + lSourcePortalID.ToString() + " AND DeviceName IS NOT NULL " +
                                "AND FormatName = (SELECT FormatName FROM tdWPFormats WHERE FormatID= " + lSourceFormatID.ToString() + ") " +
                                "AND DeviceName IN (SELECT DeviceName FROM tdWPPortalDevices WHERE PortalID = " + lTargetPortalID.ToString() + ") ");
                            while (!srsDevices.EOF)
                            {
                                glCopyFormat(oClientInfo, srsDevices[0].lValue, lTargetPortalID);
                                srsDevices.MoveNext();
                            }
                        }


                        // The name is read from the target format, so a name renamed by
                        // glCopyFormat, such as "Title1", reaches the Ext property.
                        string sName = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + lTargetFormatID.ToString());
                        // Both writes are updates, so they only change properties that already
                        // exist on the target element.
                        Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=" + lTargetFormatID.ToString(), "ElementID=" + lTargetElementID.ToString() + " AND PropertyName=" + sProp.gs2Sql());
                        Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdWPElementProperties", "PropertyValue=" + sName.gs2Sql(), "ElementID=" + lTargetElementID.ToString() + " AND PropertyName=" + (sProp + "Ext").gs2Sql());
                    }
                }

                rs.MoveNext();
            }

            return true;
        }


        /// <summary>
        /// Looks up the source format's name in the source portal and returns the ID of a format
        /// with that name in the target portal. DeviceName plays no part in the match. Callers
        /// treat a result of 0 as not found.
        /// </summary>
        public static int glGetFormatByName(ClientInfo oClientInfo, int lSourceFormatID, int lSourcePortalID, int lTargetPortalID)
        {
            string sSourceName = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "FormatName", "tdWPFormats", "FormatID=" + lSourceFormatID.ToString()
                                                              + " AND PortalID=" + lSourcePortalID.ToString());
            int lFormatID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "FormatID", "tdWPFormats","FormatName=" + sSourceName.gs2Sql()
                                                              + " AND PortalID=" + lTargetPortalID.ToString());
            return lFormatID;
        }

        /// <summary>
        /// Returns the ancestor page IDs as a comma list, nearest first. For example, page 30 under
        /// 20 under 10 gives "20,10", and a top-level page gives "".
        /// </summary>
        public static string gsGetParentPages(ClientInfo oClientInfo, int lPageID)
        {
            int lOverParent = DataMethods.glGetDBValue(oClientInfo, "ParentPage", "tdWPPages", "PageID=" + lPageID.ToString());
            if (lOverParent == 0) return "";

            string sOver = gsGetParentPages(oClientInfo, lOverParent);

            if (sOver.bIsNotNullOrEmpty()) return lOverParent.ToString() + "," + sOver;
            return lOverParent.ToString();
        }

        /// <summary>
        /// Returns the highest PageIndex among pages of the portal whose ParentPage equals the
        /// given ID.
        /// </summary>
        public static int glGetMaxPageIndex(ClientInfo oClientInfo, int lPortalID, int lParentPageID)
        {
            return Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MAX(PageIndex)", "tdWPPages", "PortalID=" + lPortalID.ToString() + " AND ParentPage=" + lParentPageID.ToString());
        }

        /// <summary>
        /// Makes the target format's styles a copy of the source's. StyleText is copied only when
        /// the source has one, so an empty source keeps the target's text. All target style rows
        /// are deleted and then replaced by the source rows.
        /// </summary>
        private static bool mbOverrideFormatStyles(ClientInfo oClientInfo, int lSourceFormatID, int lTargetFormatID)
        {
            string sStyleText = DataMethods.gsGetDBValue(oClientInfo, "StyleText", "tdWPFormats", "FormatID=" + lSourceFormatID.ToString());
            if (!string.IsNullOrEmpty(sStyleText)) DataMethods2.gbUpdateMemo(oClientInfo, "tdWPFormats", "StyleText", sStyleText, "FormatID=" + lTargetFormatID.ToString());

            DataMethods2.glDBDelete(oClientInfo, "tdWPFormatStyles", "FormatID=" + lTargetFormatID.ToString());
            string sSQL = " INSERT INTO tdWPFormatStyles(FormatID, StyleTag, StyleContent) " +
               " SELECT " + lTargetFormatID.ToString() + ",StyleTag, StyleContent " +
               " FROM tdWPFormatStyles WHERE FormatID=" + lSourceFormatID.ToString();

            DataMethods2.glDBExecute(oClientInfo, sSQL);

            return true;
        }


        /// <summary>
        /// Brings every format of the source portal into the target portal, matched by name and
        /// device. Existing matches are overwritten only when bOverride is set. Missing formats are
        /// copied when they have no device, or when their device is active in the target portal.
        /// The target portal's stylesheet file is regenerated at the end. The method returns false
        /// when both portals are the same.
        /// </summary>
        public static bool mbCloneAllPortalFormats(ClientInfo oClientInfo, int lSourcePortalID, int lTargetPortalID, bool bOverride)
        {
            if (lSourcePortalID == lTargetPortalID) return false;

            int lSourceFormatID;
            string sSourceName;
            string sSourceDevice;

            string sWhere;

            int lTargetFormatID;

            Sys.Data.FastRecordset rs = Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "FormatID, FormatName, DeviceName", "tdWPFormats",
                                                               "PortalID=" + lSourcePortalID.ToString(), "", "FormatName");
            while (!rs.EOF)
            {
                lSourceFormatID = rs[0].lValue;
                sSourceName = rs[1].sValue;
                sSourceDevice = rs[2].sValue;

                sWhere = "FormatName=" + sSourceName.gs2Sql() + " AND PortalID=" + lTargetPortalID.ToString();
                // An empty device name is matched as NULL, so device-less formats only match
                // device-less formats.
                if (string.IsNullOrEmpty(sSourceDevice)) sWhere = sWhere.gsClauseAnd("DeviceName IS NULL");
                else sWhere = sWhere.gsClauseAnd("DeviceName=" + sSourceDevice.gs2Sql());

                lTargetFormatID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "FormatID", "tdWPFormats", sWhere);

                if (lTargetFormatID > 0)
                {
                    if (bOverride) mbOverrideFormatStyles(oClientInfo, lSourceFormatID, lTargetFormatID);
                }
                else
                {
                    //Format neu erstellen, wenn Einheitsformat? Oder wenn auf Device als Portal definiert;
                    if (string.IsNullOrEmpty(sSourceDevice)) glCopyFormat(oClientInfo, rs[0].lValue, lTargetPortalID);
                    else if (DataMethods.gbDBExists(oClientInfo, "PortalID", "tdWPPortalDevices", "InActive=0 AND DeviceName=" + sSourceDevice.gs2Sql() + " AND PortalID=" + lTargetPortalID.ToString()))
                        glCopyFormat(oClientInfo, rs[0].lValue, lTargetPortalID);
                }

                rs.MoveNext();
            }

            StyleSheets.gbWritePortalStylesheetFile(oClientInfo, lTargetPortalID);
            return true;
        }


        /// <summary>
        /// Copies a format row into the target portal, giving it a new ID and a name free within
        /// that portal and device. It then copies its StyleText through the memo path and its style
        /// rows, and returns the new ID. A missing source adds an error and returns 0.
        /// </summary>
        public static int glCopyFormat(ClientInfo oClientInfo, int lSrcFormatID, int lTargetPortalID)
        {
            int lNewID;
            string sData;

            Recordset rsFormat = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWPFormats", "FormatID=" + lSrcFormatID.ToString());
            if (rsFormat.EOF)
            {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Quellformat konnte nicht gelesen werden."));
                return 0;
            }

            string sDevice = rsFormat["DeviceName"].sValue;
            string sName;

            sName = rsFormat["FormatName"].sValue;
            string sGroup = rsFormat["FormatGroup"].sValue;

            // The name is made unique before the insert, so an existing "Title" for the same
            // device makes the copy "Title1".
            sName = msGetNewFormatName(oClientInfo, lTargetPortalID, sName, sDevice);

            lNewID = RecordID.glGetNextRecordID(oClientInfo, "tdWPFormats");

            sData = "INSERT INTO tdWPFormats(FormatID,PortalID,FormatName,FormatDesc,DeviceName,FormatGroup) " +
                " VALUES(" + lNewID.ToString() + ", " + lTargetPortalID.ToString() + ", " + DataTools.gsStr2Sql(sName) + ", " + DataTools.gsStr2Sql(rsFormat["FormatDesc"].sValue) + "," +
                sDevice.gs2Sql() + "," + sGroup.gs2Sql() + ")";
            DataMethods2.glDBExecute(oClientInfo, sData);

            if (rsFormat["StyleText"].sValue.bIsNotNullOrEmpty()) DataMethods2.gbUpdateMemo(oClientInfo, "tdWPFormats", "StyleText", rsFormat["StyleText"].sValue, "FormatID=" + lNewID.ToString());

            sData = " INSERT INTO tdWPFormatStyles(FormatID, StyleTag, StyleContent) " +
                " SELECT " + lNewID.ToString() + ",StyleTag, StyleContent " +
                " FROM tdWPFormatStyles WHERE FormatID=" + lSrcFormatID.ToString();
            DataMethods2.glDBExecute(oClientInfo, sData);

            return lNewID;
        }

        /// <summary>
        /// Appends "1" until no format with that name and device exists in the portal, so "Title"
        /// becomes "Title1" and then "Title11". The returned name is cut to its first 50
        /// characters.
        /// </summary>
        private static string msGetNewFormatName(ClientInfo oClientInfo, int lPortalID, string sName, string sDevice)
        {
            string sWhere;

            sWhere = "PortalID=" + lPortalID.ToString() + " AND FormatName=" + DataTools.gsStr2Sql(sName) +
                " AND DeviceName=" + sDevice.gs2Sql();

            if (!DataMethods.gbDBExists(oClientInfo, "FormatName", "tdWPFormats", sWhere)) return sName.Left(50);

            //Name neu
            sName = sName + "1";
            return msGetNewFormatName(oClientInfo, lPortalID, sName, sDevice);
        }


        /// <summary>
        /// Accepts names whose first character is an ASCII letter and whose other characters are
        /// ASCII letters, digits, '-' or '_'. For example, "my-Box_2" passes, while "box 2" fails
        /// at the space and "_box" fails at the first character. An empty string passes because the
        /// loop never runs.
        /// </summary>
        private static bool mbCheckFormat(string sValue)
        {
            char[] aszChars = sValue.ToCharArray();
            char szChar;
            for (int i = 0; i <= aszChars.Length - 1; i++)
            {
                szChar = aszChars[i];
                if (i == 0)
                {
                    if ((szChar < 'a' || szChar > 'z') && (szChar < 'A' || szChar > 'Z')) return false;
                }
                else
                {
                    if (szChar != '-' && szChar != '_' && (szChar < '0' || szChar > '9') && (szChar < 'a' || szChar > 'z') && (szChar < 'A' || szChar > 'Z')) return false;
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Insert positions read by gsRepositionElement. Over takes the target's slot, Under the
        /// slot after it, and AsChild appends under the target. Any other value returns the
        /// position error.
        /// </summary>
        public enum wfEnumElementInsertPosition : int
        {
            Over = 1,
            Under = 2,
            AsChild = 3,
        }
    }
}
