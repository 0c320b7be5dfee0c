/*
 * Runs one SEO check for one profile and stores what it finds in tdSEOCheckResults. gbPerformTask
 * first deletes the earlier results for the same TaskID/ProfileID pair. It then dispatches on the
 * task ID to one check method and finally stamps LastRunDate on the profile's task record. Most
 * checks call one of the mGet…SQL helpers, which turn task group settings into a base table list
 * and a filter clause. The check then adds a join or condition for the profile language, runs the
 * query and writes one result row per finding through mlWriteTaskResult, with a message and an
 * edit link. oProfileSettings, and for most checks oTaskGroupSettings, must be assigned before
 * gbPerformTask runs.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Xml;


namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    /// <summary>
    /// The IDs and the client info are fixed by the constructor; only the two settings objects can
    /// change afterwards through their setters, and every check reads them at run time.
    /// </summary>
    public class SEOCheckTask
    {
        /// <summary>
        /// Task number that gbPerformTask switches on and that is written into every result and
        /// into the last-run record.
        /// </summary>
        private int mlTaskID;
        /// <summary>
        /// Profile the results belong to; together with mlTaskID it is the key for the delete,
        /// insert and update statements.
        /// </summary>
        private int mlProfileID;
        /// <summary>
        /// Zero marks a task group (see bIsTaskGroup); this class stores it but does not use it
        /// while running a check.
        /// </summary>
        private int mlParentTaskID;
        /// <summary>
        /// Filters that narrow the checked records, such as catalog, product group, text group,
        /// document group and the "only active/visible" switches, read through get_sProp, get_bProp
        /// and get_lProp.
        /// </summary>
        private DynamicObject moTaskGroupSettings;
        /// <summary>
        /// Per-profile values; LanguageID picks the language to check and PortalID picks the portal
        /// for page and portal checks.
        /// </summary>
        private DynamicObject moProfileSettings;

        /// <summary>
        /// Passed to every database and property call so that they all run against the same client.
        /// </summary>
        private ClientInfo moClientInfo;

        /// <summary>
        /// True when no parent task ID was given, e.g. a task built with lParentTaskID 0.
        /// </summary>
        public bool bIsTaskGroup => mlParentTaskID == 0;

        /// <summary>
        /// Assign before gbPerformTask: every check branch reads LanguageID or PortalID from it,
        /// and a null object would throw on the first get_ call.
        /// </summary>
        public DynamicObject oProfileSettings
        {
            get { return moProfileSettings; }
            set { moProfileSettings = value; }
        }

        /// <summary>
        /// Assign before gbPerformTask for checks that go through the mGet…SQL helpers,
        /// msGetDocumentClause or the help-topic check; mProductWithInvalidDirectCallNames and the
        /// portal checks do not read it.
        /// </summary>
        public DynamicObject oTaskGroupSettings
        {
            get { return moTaskGroupSettings; }
            set { moTaskGroupSettings = value; }
        }

        public int lTaskID => mlTaskID;

        public int lProfileID => mlProfileID;

        public int lParentTaskID => mlParentTaskID;

        /// <summary>
        /// Stores the identifiers only; neither settings object is set here, so callers must assign
        /// them through the properties before running the task.
        /// </summary>
        public SEOCheckTask(ClientInfo oClientInfo, int lProfileID, int lTaskID, int lParentTaskID)
        {
            mlProfileID = lProfileID;
            mlTaskID = lTaskID;
            mlParentTaskID = lParentTaskID;
            moClientInfo = oClientInfo;
        }

        /// <summary>
        /// Marks the task as run for this profile. It is called by gbPerformTask after the check,
        /// so LastRunDate is set even when the check found nothing.
        /// </summary>
        private bool mbLogTaskLastRunDate()
        {
            // Runs before the UPDATE because an UPDATE only changes existing rows; the record call
            // handles the row for this TaskID/ProfileID pair first.
            SEOCheckTools.gbCreateProfileTaskRecord(moClientInfo, lTaskID, lProfileID);

            // The time written is the local time from DateTime.Now; TaskID and ProfileID are
            // concatenated as numbers into the WHERE text.
            DataMethods2.glDBUpdate(moClientInfo, "tdSEOCheckProfileTasks", $"LastRunDate={DateTime.Now.gs2Sql(true)}", "TaskID=" + lTaskID + " AND ProfileID=" + lProfileID);
            return true;
        }

        /// <summary>
        /// Deletes every earlier result of this task for this profile, so a new run replaces the
        /// old list instead of adding to it.
        /// </summary>
        private bool mbClearTaskResults()
        {
            DataMethods2.glDBDelete(moClientInfo, "tdSEOCheckResults", "TaskID=" + lTaskID + " AND ProfileID=" + lProfileID);
            return true;
        }

        /// <summary>
        /// Inserts one finding and returns the position ID it used. sRecordID is the checked record
        /// (product, catalog, text, page, …), lEntityID is one of the i… constants that tells which
        /// kind it is, sInfoMsg is the text shown to the user and sTaskCommand is the edit link.
        /// </summary>
        private int mlWriteTaskResult(string sRecordID, int lEntityID, string sInfoMsg, string sTaskCommand)
        {
            // The key comes from RecordID.glGetNextRecordID and not from the database, so each
            // call fetches a fresh PosID before the insert.
            int lPosID = RecordID.glGetNextRecordID(moClientInfo, "tdSEOCheckResults");
            // Text values pass through gs2Sql, numeric IDs are concatenated directly; e.g. PosID
            // 17, profile 3, task 5, record "42", entity 2000 gives VALUES (17,3,5,'42'-style
            // quoted,2000,…).
            string sCmd = "INSERT INTO tdSEOCheckResults (PosID, ProfileID, TaskID, RecordID, EntityID, InfoMsg, TaskCommand) VALUES (" + lPosID + "," + lProfileID + "," + lTaskID + "," + sRecordID.gs2Sql() + "," + lEntityID + "," + sInfoMsg.gs2Sql() + "," + sTaskCommand.gs2Sql() + ")";
            DataMethods2.glDBExecute(moClientInfo, sCmd);
            return lPosID;
        }

        /// <summary>
        /// Entry point of a run: clear old results, run exactly one check chosen by lTaskID, log
        /// the run date, return true. A task ID with no case (e.g. 1 or 120) only clears the
        /// results and logs the run.
        /// </summary>
        public bool gbPerformTask()
        {
            // Runs before the check so that results written by the check are not deleted again
            // afterwards.
            mbClearTaskResults();

            // The IDs come in blocks: 2–8 products, 21–26 product catalogs, 41–45 portal texts,
            // 61–64 text groups, 81–82 help topics, 101–108 portal pages, 121–124 portal settings.
            // Several cases share one method and differ only in the field or type number passed.
            switch (lTaskID)
            {
                // Artikel
                case 2:
                    // Type 0 selects products as the origin of the duplicate search; 1, 2, 3 and 4
                    // below select catalogs, portal texts, text groups and help topics.
                    mDoublicateDirectCallName(0);
                    break;
                case 3:
                    mProductsWithoutDirectCallName();
                    break;
                case 4:
                    mProductWithInvalidDirectCallNames();
                    break;
                case 5:
                    mProductsWithoutMetaValue("MetaDescription");
                    break;
                case 6:
                    mProductsWithoutMetaValue("MetaKeywords");
                    break;
                case 7:
                    mProductsWithoutMetaValue("PageTitle");
                    break;
                case 8:
                    mProductDocumentsWithouAltText();
                    break;

                // Artikelkatalog
                case 21:
                    mDoublicateDirectCallName(1);
                    break;
                case 22:
                    // The same method checks either DirectCallName or CatalogTitle (case 25); the
                    // message text depends on which one is passed.
                    mProductCatalogsWithoutTitleOrCallName("DirectCallName");
                    break;
                case 23:
                    mCatalogWithoutMetaValue("MetaDescription");
                    break;
                case 24:
                    mCatalogWithoutMetaValue("MetaKeywords");
                    break;
                case 25:
                    mProductCatalogsWithoutTitleOrCallName("CatalogTitle");
                    break;
                case 26:
                    mCatalogDocumentsWithoutAltText();
                    break;

                // WPTexts
                case 41:
                    mDoublicateDirectCallName(2);
                    break;
                case 42:
                    mPortalTextsWithoutCallNameOrMetaValue("DirectCallName");
                    break;
                case 43:
                    mPortalTextsWithoutCallNameOrMetaValue("MetaDescription");
                    break;
                case 44:
                    mPortalTextsWithoutCallNameOrMetaValue("MetaKeywords");
                    break;
                case 45:
                    mWPTextDocumentsWithoutAltText();
                    break;

                // WPTextGroups
                case 61:
                    mDoublicateDirectCallName(3);
                    break;
                case 62:
                    mPortalTextGroupWithoutCallNameOrMetaValue("DirectCallName");
                    break;
                case 63:
                    mPortalTextGroupWithoutCallNameOrMetaValue("MetaDescription");
                    break;
                case 64:
                    mPortalTextGroupWithoutCallNameOrMetaValue("MetaKeywords");
                    break;

                // Onlinke-Hilfe
                case 81:
                    mDoublicateDirectCallName(4);
                    break;
                case 82:
                    mHelpTopicsWithoutDirectCallName();
                    break;

                // Portalseiten
                case 101:
                    // Portal pages have their own duplicate search, because their names live in
                    // tdWPPageNames, which is not in the list used by mDoublicateDirectCallName.
                    mWPPagesWithDoubleDirectCallNames();
                    break;
                case 102:
                    mWPPagesWithoutDirectCallName();
                    break;
                case 103:
                    mWPPagesWithoutTextValue("PageTitle");
                    break;
                case 104:
                    mWPPagesWithoutTextValue("MetaDescription");
                    break;
                case 105:
                    mWPPagesWithoutTextValue("MetaKeywords");
                    break;
                case 106:
                    mWPPagesWithoutTextValue("OpenGraph");
                    break;
                case 107:
                    mWPPagesWithoutTextValue("TwitterCard");
                    break;
                case 108:
                    mWPPagesWithoutCanonicalURL();
                    break;

                // Portalaufruf
                case 121:
                    mPortalWithoutSEOSettings();
                    break;
                case 122:
                    mPortalWithoutDevices();
                    break;
                case 123:
                    // 1 checks image-style element types for alt-text settings, 2 checks link
                    // elements for the title setting; see mPortalElementsWithoutRequiredSetting.
                    mPortalElementsWithoutRequiredSetting(1);
                    break;
                case 124:
                    mPortalElementsWithoutRequiredSetting(2);
                    break;
            }

            // Logged after the check in every case, including task IDs with no matching case.
            mbLogTaskLastRunDate();
            return true;
        }

        /// <summary>
        /// These values go into the EntityID column of each result and tell which kind of record
        /// RecordID refers to.
        /// </summary>
        private const int iPRODUCTID = 2000;
        private const int iPRODUCTCATALOGID = 2100;
        private const int iWPPORTAL = 5450;
        private const int iWPPAGE = 5500;
        private const int iWPELEMENT = 5600;
        private const int iWPTEXTID = 5700;
        private const int iWPTEXTGROUP = 5750;
        private const int iONLINEHELPTOPIC = 5950;


        

        /// <summary>
        /// One table that holds direct names: sTable and sField locate the name, sDesc is the label
        /// used in the message, sIndexField plus sTaskCommand build the edit link. An entry without
        /// sIndexField or sTaskCommand yields results with an empty link.
        /// </summary>
        private struct DoubleCallNamesHelper
        {
            public string sField;
            public string sTable;
            public string sDesc;
            public string sTaskCommand;
            public string sIndexField;
        }

        /// <summary>
        /// One required setting for one element type. With sRequiredValue set, the property must
        /// equal it (case-insensitive); with sRequiredValue empty, any non-empty value is enough. A
        /// property name starting with "TextShort_" is read as element text instead of as a
        /// property.
        /// </summary>
        private struct ElementSettingHelper
        {
            public int lElementTypeID;
            public string sRequiredProperty;
            public string sRequiredValue;
            public string sPropertyDesc;
        }

        /// <summary>
        /// Prüft, ob Direktnamen mehrfach verwendet werden
        /// </summary>
        private void mDoublicateDirectCallName(int lType)
        {
            // Every table here is joined once into the duplicate query, so a name is compared
            // against all of them. The origin table chosen below must be one of these entries,
            // because its sIndexField and sField are taken from the list.
            List<DoubleCallNamesHelper> aoCallNames = new List<DoubleCallNamesHelper>();
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdWebShopProducts",          sField = "DirectCallName", sDesc = "Webshop-Artikel",     sIndexField = "ProductID", sTaskCommand = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWebShopProducts&RecordID=" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdProductCatalogs",         sField = "DirectCallName", sDesc = "Artikelkatalog",       sIndexField = "CatalogID", sTaskCommand = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPProductCatalogs&RecordID=" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdWPTextGroupDirectNames",  sField = "DirectCallName", sDesc = "Textgruppe",           sIndexField = "TextGroupName", sTaskCommand = "/IE50/webportal/Base/WPTexts/WPTextGroupDirectNames/WPTextGroupDirectNamesMain.aspx?WPTextGroupName=" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdWebShopProductDirectNames", sField = "DirectCallName", sDesc = "Webshop-Artikel",     sIndexField = "ProductID", sTaskCommand = "/IE50/base/webshop/webshopproducts/directcallnames/DirectCallNamesMain.aspx?RecordID=" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdProductCatalogDesc",      sField = "DirectCallName", sDesc = "Artikelkatalog",       sIndexField = "CatalogID", sTaskCommand = "/IE50/base/Descriptions/Description.aspx?Entity=ProductCatalogs&RecordID=" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdWPTextContents",           sField = "DirectCallName", sDesc = "Portaltext",     sIndexField = "TextID",   sTaskCommand = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPTexts&RecordID=" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdWPGeneralDirectNames",     sField = "DirectCallName", sDesc = "undefined. [dbo.tdWPGeneralDirectNames]" });
            aoCallNames.Add(new DoubleCallNamesHelper { sTable = "tdHelpTopicDesc",            sField = "DirectCallName", sDesc = "OnlieHilfe-Thema",     sIndexField = "TopicID",  sTaskCommand = "/IE50/webportal/help/helpmain/helpmain.aspx?TopicID=" });

            string sTables = string.Empty;
            string sFields = string.Empty;
            string sGroup = string.Empty;
            string sClause = string.Empty;
            string sClause2 = string.Empty;
            string sPrimary = string.Empty;
            string sOrigin = string.Empty;
            string sLanguageClause = string.Empty;
            string sOriginIndexField = string.Empty;
            int lResultType = 0;
            string sID = string.Empty;
            string sClient = string.Empty;
            // The profile language decides which table is the origin: with the internal language,
            // products and catalogs keep their names in their own table, otherwise in the language
            // table.
            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");
            // The language comparison uses ToLower on both sides, so "d" and "D" count as the
            // same; "D" is only the fallback when the general property is not set.
            string sInternalLanguage = GeneralProperties.gsGetGeneralProperty(moClientInfo, "InternalLanguage", "D");

            // Sets the origin table, the entity type for results and, for language tables, a WHERE
            // condition on the profile language. For lType 0 and 1 with the internal language no
            // language clause is set, so the query has no WHERE.
            switch (lType)
            {
                case 0: // Artikel
                    sOriginIndexField = "ProductID";
                    lResultType = 2000; // iPRODUCTID
                    if (sProfileLanguage.ToLower() == sInternalLanguage.ToLower())
                        sOrigin = "tdWebShopProducts";
                    else
                    {
                        sOrigin = "tdWebShopProductDirectNames";
                        sLanguageClause = $"tdWebShopProductDirectNames.LanguageID={sProfileLanguage.gs2Sql()}";
                    }
                    break;
                case 1: // Artikelkatalog
                    sOriginIndexField = "ProductID";
                    lResultType = 2100; // iPRODUCTCATALOGID
                    if (sProfileLanguage.ToLower() == sInternalLanguage.ToLower())
                        sOrigin = "tdProductCatalogs";
                    else
                    {
                        sOrigin = "tdProductCatalogDesc";
                        sLanguageClause = $"tdProductCatalogDesc.Language={sProfileLanguage.gs2Sql()}";
                    }
                    break;
                case 2: // Portaltexte
                    sOriginIndexField = "TextID";
                    lResultType = 5700; // iWPTEXTID
                    sOrigin = "tdWPTextContents";
                    sLanguageClause = $"tdWPTextContents.LanguageID={sProfileLanguage.gs2Sql()}";
                    break;
                case 3: // Portaltextgruppen
                    sOrigin = "tdWPTextGroupDirectNames";
                    lResultType = 5750; // iWPTEXTGROUP
                    sOriginIndexField = "TextGroupName";
                    sLanguageClause = $"tdWPTextGroupDirectNames.Language={sProfileLanguage.gs2Sql()}";
                    break;
                case 4: // Onlinehilfethemen
                    sOrigin = "tdHelpTopicDesc";
                    lResultType = 5950; // iONLINEHELPTOPIC
                    sOriginIndexField = "TopicID";
                    sLanguageClause = $"tdHelpTopicDesc.LanguageID={sProfileLanguage.gs2Sql()}";
                    break;
            }

            DoubleCallNamesHelper oDoubleCallName = new DoubleCallNamesHelper();
            // List.Find on a struct list returns a default struct when nothing matches, so sOrigin
            // must name a listed table for the field and table parts below to be filled.
            DoubleCallNamesHelper oCallName = aoCallNames.Find(x => x.sTable == sOrigin);
            
            // The first selected column is the origin's name; it is also the GROUP BY key, so each
            // result row stands for one distinct name.
            sFields = $"{oCallName.sTable}.{oCallName.sField}";
            sGroup = $"{oCallName.sTable}.{oCallName.sField}";
            sTables = oCallName.sTable;
            sClient = $"{oCallName.sTable}.{oCallName.sField}";

            // Builds one COUNT column, one LEFT JOIN and one HAVING part per listed table. The
            // origin table is joined a second time under the alias "<table>2" so that its own rows
            // can be counted next to the other tables.
            foreach (DoubleCallNamesHelper oItem in aoCallNames)
            {
                sPrimary = oItem.sTable;
                string sSecondary = oItem.sField;
                string sTable = sPrimary;
                if (sPrimary == sOrigin) sTable = $"{sPrimary}2";
                // The origin's own count has 1 subtracted because the self-join always matches the
                // row itself. Each column alias is the table name, which is later used to find the
                // list entry again by oField.Name.
                sFields = $"{sFields}, COUNT({sTable}.{sSecondary}) {(sPrimary == sOrigin ? " -1 " : string.Empty)} AS '{sTable}'";
                // Every join matches on the name value of the origin row, so rows are only counted
                // where the same name text appears in that table.
                sTables = $"{sTables} LEFT JOIN {sPrimary} {sTable} ON {sTable}.{sSecondary} = {sOrigin}.{oCallName.sField} ";
                if (sPrimary == "tdWPPageNames") sTables += $" AND tdWPPageNames.PageID IN (SELECT P.PageID FROM tdWPPages P WHERE P.PortalID={oProfileSettings.get_lProp("PortalID", 0)}) ";      // Nur auf der aktuellen Portalseite, ansonsten melden z.B. die Integrationstests false positives
                // The HAVING parts are joined with OR: a name is returned when it appears more
                // than once through the origin's self-join or at least once in any other table.
                if (!string.IsNullOrEmpty(sClause2)) sClause2 += " OR ";
                sClause2 = $"{sClause2}COUNT({sTable}.{sSecondary}) {(sPrimary == sOrigin ? " > 1 " : " > 0 ")}";
            }

            // Example with origin tdWebShopProducts: a name "abc" held by one product and by one
            // portal text row gives one joined row; the self count is 1, shown as 0, the
            // tdWPTextContents count is 1, so HAVING is true and the row is returned.
            Recordset oRST = DataMethods.grsGetDBRecordsetDirect(moClientInfo, $" SELECT {sFields} FROM {sTables} { (!string.IsNullOrEmpty(sLanguageClause) ? $" WHERE {sLanguageClause}" : string.Empty) } GROUP BY {sClient} HAVING {sClause2}");
            while (!oRST.EOF)
            {
                // The result's RecordID is one origin record with this name, looked up by the name
                // only; the language clause is not part of this lookup.
                string sRecordID = DataMethods.gsGetDBValue(moClientInfo, oCallName.sIndexField, oCallName.sTable, $"{oCallName.sField}={oRST[0].sValue.gs2Sql()}");
                foreach (Field oField in oRST.Fields)
                {
                    if (oField.Index == 0) continue; // Erstmal direkt Feld überspringen, da es Doppelt ist (würde sonst immer Doppeltmeldung geben)

                    // Only columns with a positive count produce a result, so one name can give
                    // several results, one per table it collides with.
                    if (oField.lValue > 0)
                    {
                        // For the origin's own column the alias carries the "2" suffix and matches
                        // no list entry; the default struct then leaves the description and the
                        // link empty.
                        oDoubleCallName = aoCallNames.Find(x => x.sTable == oField.Name);
                        string sTaskCommand = string.Empty;
                        // The link needs both the index field and the command prefix;
                        // tdWPGeneralDirectNames has neither, so its findings have no link.
                        if (!string.IsNullOrEmpty(oDoubleCallName.sIndexField) && !string.IsNullOrEmpty(oDoubleCallName.sTaskCommand))
                        {
                            // Takes the ID of a record in the colliding table that holds the same
                            // name, so the link opens that record, e.g. "…BaseWPTexts&RecordID="
                            // plus the text ID.
                            sID = DataMethods.gsGetDBValue(moClientInfo, oDoubleCallName.sIndexField, oDoubleCallName.sTable, $"{oDoubleCallName.sField} = {oRST[0].sValue.gs2Sql()}");
                            if (!string.IsNullOrEmpty(sID)) sTaskCommand = $"{oDoubleCallName.sTaskCommand}{sID}";
                        }

                        // The message names the language, the duplicate name and the label of the
                        // colliding table; the result is stored under the origin record and
                        // lResultType.
                        mlWriteTaskResult(sRecordID, lResultType, $"Direktname ({sProfileLanguage}): \"{oRST[0].sValue}\" doppelt in: {oDoubleCallName.sDesc}", sTaskCommand);
                    }
                }

                oRST.MoveNext();
            }

            // The recordset is closed after all names are processed.
            oRST.Close();
        }

        /// <summary>
        /// Liefert abhängig von den TaskOptions die Einschränkung der Dokumente (Dokumentgruppe, interne Dokumente)
        /// </summary>
        private string msGetDocumentClause()
        {
            // Builds an AND-joined filter on tdDocuments from the task group settings; it may stay
            // empty when no document group is set and internal documents are included. Callers
            // only add it when it is not empty.
            string sDocumentClause = string.Empty;
            string sDocumentGroup = oTaskGroupSettings.get_sProp("DocumentGroup", "");
            if (!string.IsNullOrEmpty(sDocumentGroup))
            {
                // With SubDocumentGroups set, the group's DocumentGroupTree value is used as a
                // LIKE prefix so that every group whose tree value starts with it is included.
                bool bSubGroups = oTaskGroupSettings.get_bProp("SubDocumentGroups", false);
                if (bSubGroups)
                {
                    string sTree = DataMethods.gsGetDBValue(moClientInfo, "DocumentGroupTree", "tdDocumentGroups", $"DocumentGroupName={sDocumentGroup.gs2Sql()}");
                    // An empty tree value, e.g. an unknown group name, falls back to an exact
                    // match on the group name.
                    if (string.IsNullOrEmpty(sTree))
                        sDocumentClause = sDocumentClause.gsClauseAnd($"tdDocuments.DocumentGroup={sDocumentGroup.gs2Sql()}");
                    else
                        sDocumentClause = sDocumentClause.gsClauseAnd($"tdDocuments.DocumentGroup IN (SELECT DocumentGroupName from tdDocumentGroups WHERE DocumentGroupTree like '{sTree}%') ");
                }
                else
                    sDocumentClause = sDocumentClause.gsClauseAnd($"tdDocuments.DocumentGroup={sDocumentGroup.gs2Sql()}");
            }

            // Unless WithInternDocuments is true, only documents whose PrivateDocID is NULL or not
            // above zero are kept.
            bool bInternDocuments = oTaskGroupSettings.get_bProp("WithInternDocuments", false);
            if (!bInternDocuments)
                sDocumentClause = sDocumentClause.gsClauseAnd("(tdDocuments.PrivateDocID <= 0 OR tdDocuments.PrivateDocID IS NULL)");

            return sDocumentClause;
        }

        /// <summary>
        /// Gibt alle Artikel zurück, bei denen der Bildtext eines Artikeldokumentes fehlt
        /// </summary>
        private void mProductDocumentsWithouAltText()
        {
            // Lists product documents that have no alt text in the profile language; each returned
            // row becomes one result carrying the product, the document description and an edit
            // link for that document.
            string sTables = string.Empty;
            string sClause = string.Empty;

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Called first because it assigns sTables; the document joins below are appended to
            // that text.
            mGetProductSQL(ref sTables, ref sClause);

            // The alt-text join is a LEFT JOIN limited to the profile language, so a document with
            // no alt-text row at all appears with NULL and counts as missing.
            sTables = $@"{sTables}
                INNER JOIN tdWebShopProductDocuments ON tdWebShopProductDocuments.ProductID=tdProducts.ProductID
                INNER JOIN tdDocuments ON tdDocuments.DocumentID = tdWebShopProductDocuments.DocumentID
                LEFT JOIN tdWPDocumentAltTexts ON tdWPDocumentAltTexts.DocumentID=tdWebShopProductDocuments.DocumentID AND tdWPDocumentAltTexts.LanguageID={sProfileLanguage.gs2Sql()}";

            string sDocumentClause = msGetDocumentClause();
            if (!string.IsNullOrEmpty(sDocumentClause)) sClause = sClause.gsClauseAnd(sDocumentClause);

            // A missing row (NULL) and an empty text are both reported.
            sClause = sClause.gsClauseAnd("(tdWPDocumentAltTexts.AltText IS NULL OR tdWPDocumentAltTexts.AltText = '')");
            
            FastRecordset oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdProducts.ProductID, tdDocuments.DocumentID, tdDocuments.DocumentDesc", sTables, sClause, string.Empty, "tdProducts.ProductID");
            while (!oProducts.EOF)
            {
                // Column 0 is the product ID used as RecordID; column 1 is the document ID for the
                // link; column 2 is the document description shown in the message.
                mlWriteTaskResult(oProducts[0].sValue, iPRODUCTID, $"alt-Text fehlt ({sProfileLanguage}) Dokument: {oProducts[2].sValue}", $"/IE50/webportal/Base/Documents/AltTexts/DocumentAltTextsMain.aspx?DocumentID={oProducts[1].lValue}");
                oProducts.MoveNext();
            }
        }

        /// <summary>
        /// Gibt Artikel-Direktnamen zurück, zu denen es keinen Artikel und keine Umleitung gibt
        /// </summary>
        private void mProductWithInvalidDirectCallNames()
        {
            // Finds direct names whose product no longer exists in tdProducts and that have no
            // redirect to another product.
            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");
            string sInternalLanguage = GeneralProperties.gsGetGeneralProperty(moClientInfo, "InternalLanguage", "D");

            FastRecordset oProducts;
            
            // With the internal language the names come from tdWebShopProducts, otherwise from
            // tdWebShopProductDirectNames.
            if (sProfileLanguage.ToLower() == sInternalLanguage.ToLower())
            {
                string sFields = "WP.DirectCallName";
                string sTables = "tdWebShopProducts WP LEFT JOIN tdProducts P ON P.ProductID = WP.ProductID LEFT JOIN tdWebShopProductInvalidDirectName IDN ON IDN.InvalidDirectCallName = WP.DirectCallName";
                // A name counts when the product join finds nothing and the redirect product is
                // NULL or 0, i.e. there is no redirect row or the row points to no product.
                string sClause = "P.ProductID IS NULL AND (IDN.RedirectProductID IS NULL OR IDN.RedirectProductID = 0)";
                oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, sFields, sTables, sClause);
            }
            else
            {
                string sFields = "PDN.DirectCallName";
                string sTables = "tdWebShopProductDirectNames PDN LEFT JOIN tdProducts P ON P.ProductID = PDN.ProductID LEFT JOIN tdWebShopProductInvalidDirectName IDN ON IDN.InvalidDirectCallName = PDN.DirectCallName";
                // In the other-language branch the query also requires IDN.LanguageID to equal the
                // profile language, which is a condition on the redirect table row.
                string sClause = $"P.ProductID IS NULL AND (IDN.RedirectProductID IS NULL OR IDN.RedirectProductID = 0) AND IDN.LanguageID = {sProfileLanguage.gs2Sql()}";
                oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, sFields, sTables, sClause);
            }
            
            while (!oProducts.EOF)
            {
                // These results carry no record ID and EntityID 0; the link opens the general page
                // for invalid direct names.
                mlWriteTaskResult(string.Empty, 0, $"Direktname ohne Artikel: {oProducts[0].sValue}", "/IE50/Webportal/Base/InvalidDirectNames/InvalidDirectNamesMain.aspx?");
                oProducts.MoveNext();
            }
        }





        /// <summary>
        /// Prüft Artikel auf fehlende Metawerte
        /// </summary>
        private void mProductsWithoutMetaValue(string sField)
        {
            // Checks one text column (MetaDescription, MetaKeywords or PageTitle) of the product
            // language table; every finding links to the product's direct-name page.
            string sTargetFile = "/IE50/base/webshop/webshopproducts/directcallnames/DirectCallNamesMain.aspx?RecordID=";

            string sTables = string.Empty;
            string sClause = string.Empty;

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Assigns the base tables and product filters; the language join must come after it
            // because it overwrites sTables.
            mGetProductSQL(ref sTables, ref sClause);

            // LEFT JOIN on the profile language, so a product with no row for that language is
            // reported as missing.
            sTables = $@"{sTables}
                LEFT JOIN tdWebShopProductDirectNames ON tdWebShopProductDirectNames.ProductID=tdProducts.ProductID AND tdWebShopProductDirectNames.LanguageID={sProfileLanguage.gs2Sql()}";

            // sField is inserted as a column name, so only real column names of
            // tdWebShopProductDirectNames may be passed.
            sClause = sClause.gsClauseAnd($"(tdWebShopProductDirectNames.{sField} = '' OR tdWebShopProductDirectNames.{sField} IS NULL)");

            FastRecordset oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdProducts.ProductID", sTables, sClause);
            string sDescription = $" fehlt ({sProfileLanguage})";
            // A field name outside the three cases leaves only " fehlt (language)" as the message.
            switch (sField)
            {
                case "MetaDescription":
                    sDescription = $"Meta-Beschreibung{sDescription}";
                    break;
                case "MetaKeywords":
                    sDescription = $"Meta-Keywords{sDescription}";
                    break;
                case "PageTitle":
                    sDescription = $"Seitentitel{sDescription}";
                    break;
                default:
                    break;
            }

            while (!oProducts.EOF)
            {
                // Both the RecordID and the link use the product ID as text.
                mlWriteTaskResult(oProducts[0].sValue, iPRODUCTID, sDescription, sTargetFile + oProducts[0].sValue);
                oProducts.MoveNext();
            }
        }

        /// <summary>
        /// Prüft Artikel auf fehlende Direktnamen
        /// </summary>
        private void mProductsWithoutDirectCallName()
        {
            // Checks for products without a direct name in the profile language; where the name is
            // stored and which edit page is linked depend on whether that language is the internal
            // one.
            string sTables = string.Empty;
            string sClause = string.Empty;

            mGetProductSQL(ref sTables, ref sClause);

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");
            long lPortalID = oProfileSettings.get_lProp("PortalID", 0);
            string sInternalLanguage = GeneralProperties.gsGetGeneralProperty(moClientInfo, "InternalLanguage", "D");
            string sTargetFile = string.Empty;
            


            // Internal language: the name is the DirectCallName column of tdWebshopProducts, which
            // is already part of the base join.
            if (sProfileLanguage.ToLower() == sInternalLanguage.ToLower())
            {
                sClause = sClause.gsClauseAnd("(tdWebshopProducts.DirectCallName = '' OR tdWebshopProducts.DirectCallName IS NULL)");
                sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWebShopProducts&RecordID=";
            }
            else
            {
                // Other language: a LEFT JOIN on the language table, so a product with no row for
                // the language counts as having no name.
                sTables = $@"{sTables}
                    LEFT JOIN tdWebShopProductDirectNames ON tdWebShopProductDirectNames.ProductID=tdProducts.ProductID AND tdWebShopProductDirectNames.LanguageID={sProfileLanguage.gs2Sql()}";
                sClause = sClause.gsClauseAnd("(tdWebShopProductDirectNames.DirectCallName = '' OR tdWebShopProductDirectNames.DirectCallName IS NULL)");
                sTargetFile = "/IE50/base/webshop/webshopproducts/directcallnames/DirectCallNamesMain.aspx?RecordID=";
            }

            FastRecordset oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdProducts.ProductID", sTables, sClause);
            while (!oProducts.EOF)
            {
                // Example: product 42 without a name in the profile language gives RecordID "42"
                // and a link ending in "RecordID=42".
                mlWriteTaskResult(oProducts[0].sValue, iPRODUCTID, $"Direktname fehlt ({sProfileLanguage})", $"{sTargetFile}{oProducts[0].sValue}");
                oProducts.MoveNext();
            }
        }

        /// <summary>
        /// Sets the base product join and adds the task group filters to sClause. sTables is
        /// overwritten, while sClause is extended, so any conditions the caller already added
        /// remain.
        /// </summary>
        private void mGetProductSQL(ref string sTables, ref string sClause)
        {
            sTables = $"tdProducts INNER JOIN tdWebshopProducts ON tdProducts.ProductID=tdWebshopProducts.ProductID";

            // HideProduct -1 marks a hidden product; OnlyVisible keeps all others.
            if (oTaskGroupSettings.get_bProp("OnlyVisible", false))
                sClause = sClause.gsClauseAnd("tdWebshopProducts.HideProduct <> -1");

            // Productcatalog 0 means no catalog filter; any other value restricts products to
            // members of that catalog.
            if (oTaskGroupSettings.get_lProp("Productcatalog", 0) != 0)
            {
                int lCatalogID = oTaskGroupSettings.get_lProp("Productcatalog", 0);
                bool bSubCatalogs = oTaskGroupSettings.get_bProp("SubCatalogs", false); 

                // With SubCatalogs set, products in every catalog whose CatalogTree starts with
                // the chosen catalog's tree value are included; an empty tree value falls back to
                // the single catalog.
                if (bSubCatalogs)
                {
                    string sTree = DataMethods.gsGetDBValue(moClientInfo, "CatalogTree", "tdProductCatalogs", $"CatalogID={lCatalogID}");
                    if (!string.IsNullOrEmpty(sTree))
                        sClause = sClause.gsClauseAnd($"tdProducts.ProductID IN (SELECT CP.ProductID FROM tdProductCatalogProducts CP INNER JOIN tdPRoductCatalogs C ON C.CatalogID=CP.CatalogID WHERE C.CatalogTree like '{sTree}%')");
                    else
                        sClause = sClause.gsClauseAnd($"tdProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE CatalogID={lCatalogID})");
                }
                else
                    sClause = sClause.gsClauseAnd($"tdProducts.ProductID IN (SELECT ProductID FROM tdProductCatalogProducts WHERE CatalogID={lCatalogID})");
            }

            // An empty ProductGroup means no group filter.
            if (!string.IsNullOrEmpty(oTaskGroupSettings.get_sProp("ProductGroup", "")))
            {
                string sProductGroup = oTaskGroupSettings.get_sProp("ProductGroup", "");

                bool bSubGroups = oTaskGroupSettings.get_bProp("SubGroups", false);
                if (bSubGroups)
                {
                    // With SubGroups set, the group tree value is used as a LIKE prefix.
                    string sTree = DataMethods.gsGetDBValue(moClientInfo, "ProductGroupTree", "tdProductGroups", $"ProductGroupName={sProductGroup.gs2Sql()}");
                    if (!string.IsNullOrEmpty(sTree))
                    {
                        // Only this branch adds a table, an INNER JOIN on tdProductGroups, so
                        // callers must append their own joins after this method and not before it.
                        sTables = $"{sTables} INNER JOIN tdProductGroups ON tdProductGroups.ProductGroupName = tdProducts.ProductGroup ";
                        sClause = sClause.gsClauseAnd($"tdProductGroups.ProductGroupTree like '{sTree}%'");
                    }
                    else
                        sClause = sClause.gsClauseAnd($"tdProducts.ProductGroup={sProductGroup.gs2Sql()}");
                }
                else
                    sClause = sClause.gsClauseAnd($"tdProducts.ProductGroup={sProductGroup.gs2Sql()}");
            }
        }

        /// <summary>
        /// Gibt alle Artikelkatalog zurück, bei denen der Bildtext eines Artikelkatalogdokumentes fehlt
        /// </summary>
        private void mCatalogDocumentsWithoutAltText()
        {
            // Lists catalog documents with no alt text in the profile language, one result per
            // returned catalog/document row.
            string sTables = string.Empty;
            string sClause = string.Empty;

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            mGetCatalogSQL(ref sTables, ref sClause);

            // Catalog documents are found through tdDocumentReferences with ReferenceID set to the
            // catalog ID and TypeID 3; the alt-text join is a LEFT JOIN so missing rows count.
            sTables = $@"{sTables}
                INNER JOIN tdDocumentReferences ON tdDocumentReferences.ReferenceID=tdProductCatalogs.CatalogID AND TypeID=3
                INNER JOIN tdDocuments ON tdDocuments.DocumentID = tdDocumentReferences.DocumentID
                LEFT JOIN tdWPDocumentAltTexts ON tdWPDocumentAltTexts.DocumentID=tdDocuments.DocumentID AND tdWPDocumentAltTexts.LanguageID={sProfileLanguage.gs2Sql()}";

            // The same document group and internal-document filters as for product and text
            // documents are applied.
            string sDocumentClause = msGetDocumentClause();
            if (!string.IsNullOrEmpty(sDocumentClause)) sClause = sClause.gsClauseAnd(sDocumentClause);

            sClause = sClause.gsClauseAnd("(tdWPDocumentAltTexts.AltText IS NULL OR tdWPDocumentAltTexts.AltText = '')");

            FastRecordset oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdProductCatalogs.CatalogID, tdDocuments.DocumentID, tdDocuments.DocumentDesc", sTables, sClause, string.Empty, "tdProductCatalogs.CatalogID");
            while (!oProducts.EOF)
            {
                // Column 0 is the catalog ID, column 1 the document ID for the link, column 2 the
                // description in the message.
                mlWriteTaskResult(oProducts[0].sValue, iPRODUCTCATALOGID, $"alt-Text fehlt ({sProfileLanguage}) Dokument: {oProducts[2].sValue}", $"/IE50/webportal/Base/Documents/AltTexts/DocumentAltTextsMain.aspx?DocumentID={oProducts[1].lValue}");
                oProducts.MoveNext();
            }
        }

        /// <summary>
        /// Prüft Artikelkatalog auf fehlende Metawerte
        /// </summary>
        private void mCatalogWithoutMetaValue(string sField)
        {
            // Checks MetaDescription or MetaKeywords of catalogs in the profile language; the
            // language table is joined even when the profile uses the internal language.
            string sTargetFile = "/IE50/base/webshop/productcatalogs/metatexts/MetatextsMain.aspx?RecordID=";

            string sTables = string.Empty;
            string sClause = string.Empty;

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");
            string sInternalLanguage = GeneralProperties.gsGetGeneralProperty(moClientInfo, "InternalLanguage", "D");

            mGetCatalogSQL(ref sTables, ref sClause);

            // LEFT JOIN, so a catalog with no description row for the language is reported; the
            // Language column in the ON clause is written without a table name.
            sTables = $@"{sTables}
                LEFT JOIN tdProductCatalogDesc ON tdProductCatalogDesc.CatalogID=tdProductCatalogs.CatalogID AND Language={sProfileLanguage.gs2Sql()}";

            // sField becomes a column name of tdProductCatalogDesc; NULL and empty both count as
            // missing.
            sClause = sClause.gsClauseAnd($"(tdProductCatalogDesc.{sField} IS NULL OR tdProductCatalogDesc.{sField}= '')");

            FastRecordset oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdProductCatalogs.CatalogID", sTables, sClause);
            string sDescription = $" fehlt ({sProfileLanguage})";
            // Any other field name leaves only " fehlt (language)" as the message.
            switch (sField)
            {
                case "MetaDescription":
                    sDescription = $"Meta-Beschreibung{sDescription}";
                    break;
                case "MetaKeywords":
                    sDescription = $"Meta-Keywords{sDescription}";
                    break;
                default:
                    break;
            }

            while (!oProducts.EOF)
            {
                // The catalog ID serves as RecordID and is appended to the meta-text page link.
                mlWriteTaskResult(oProducts[0].sValue, iPRODUCTCATALOGID, sDescription, sTargetFile + oProducts[0].sValue);
                oProducts.MoveNext();
            }
        }


        /// <summary>
        /// Prüft Artikelkataloge auf fehlende Direktnamen oder Seitentitel
        /// </summary>
        private void mProductCatalogsWithoutTitleOrCallName(string sField)
        {
            // Checks DirectCallName or CatalogTitle of catalogs; the column is read from
            // tdProductCatalogs for the internal language, otherwise from tdProductCatalogDesc.
            string sTables = string.Empty;
            string sClause = string.Empty;
            string sClient = string.Empty;
            // Target-File
            string sTargetFile = string.Empty;

            mGetCatalogSQL(ref sTables, ref sClause);

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");
            string sInternalLanguage = GeneralProperties.gsGetGeneralProperty(moClientInfo, "InternalLanguage", "D");


            // With the internal language the catalog row itself is checked and the link opens the
            // catalog editor; otherwise the description page is opened.
            if (sProfileLanguage.ToLower() == sInternalLanguage.ToLower())
            {
                sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPProductCatalogs&RecordID=";
                sClause = sClause.gsClauseAnd($"(tdProductCatalogs.{sField} IS NULL OR tdProductCatalogs.{sField} = '')");
            }
            else
            {
                sTargetFile = "/IE50/base/Descriptions/Description.aspx?Entity=ProductCatalogs&RecordID=";
                // LEFT JOIN on the profile language, so a catalog with no description row for it
                // is reported.
                sTables = $@"{sTables}
                    LEFT JOIN tdProductCatalogDesc ON tdProductCatalogDesc.CatalogID=tdProductCatalogs.CatalogID AND Language={sProfileLanguage.gs2Sql()}";
                sClause = sClause.gsClauseAnd($"(tdProductCatalogDesc.{sField} IS NULL OR tdProductCatalogDesc.{sField} = '')");
            }

            sClient = "tdProductCatalogs.CatalogID";

            // Uses a Recordset, which is closed after the loop.
            Recordset oProducts = DataMethods.grsGetDBRecordset(moClientInfo, sClient, sTables, sClause);
            while (!oProducts.EOF)
            {
                // The message says "Direktname" for DirectCallName and "Seitentitel" for any other
                // field.
                mlWriteTaskResult(oProducts[0].sValue, iPRODUCTCATALOGID, $"Artikelkatalog ohne {(sField == "DirectCallName" ? "Direktname" : "Seitentitel")} ({sProfileLanguage})", $"{sTargetFile}{oProducts[0].sValue}");
                oProducts.MoveNext();
            }

            oProducts.Close();
        }

        /// <summary>
        /// Sets the catalog table and adds the catalog filter to sClause; the product-group and
        /// visibility settings are not used here.
        /// </summary>
        private void mGetCatalogSQL(ref string sTables, ref string sClause)
        {
            sTables = $"tdProductCatalogs ";

            // Productcatalog 0 checks all catalogs.
            if (oTaskGroupSettings.get_lProp("Productcatalog", 0) != 0)
            {
                int lCatalogID = oTaskGroupSettings.get_lProp("Productcatalog", 0);
                bool bSubCatalogs = oTaskGroupSettings.get_bProp("SubCatalogs", false);

                if (bSubCatalogs)
                {
                    // With SubCatalogs and a non-empty tree value, every catalog whose CatalogTree
                    // starts with it is checked; otherwise only the chosen catalog ID.
                    string sTree = DataMethods.gsGetDBValue(moClientInfo, "CatalogTree", "tdProductCatalogs", $"CatalogID={lCatalogID}");
                    if (!string.IsNullOrEmpty(sTree))
                        sClause = sClause.gsClauseAnd($"tdProductCatalogs.CatalogID IN (SELECT C.CatalogID FROM tdProductCatalogs C WHERE C.CatalogTree like '{sTree}%')");
                    else
                        sClause = sClause.gsClauseAnd($"tdProductCatalogs.CatalogID = {lCatalogID}");
                }
                else
                    sClause = sClause.gsClauseAnd($"tdProductCatalogs.CatalogID = {lCatalogID}");
            }
        }







        /// <summary>
        /// Gibt alle portaltexte zurück, bei denen der Bildtext eines Portaltextdokumentes fehlt
        /// </summary>
        private void mWPTextDocumentsWithoutAltText()
        {
            // Lists documents of portal texts that have no alt text in the profile language.
            string sTables = string.Empty;
            string sClause = string.Empty;

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Called first since it assigns sTables; the document joins are appended after.
            mGetWPTextSQL(ref sTables, ref sClause);

            // Texts reach their documents through tdWPTextDocuments; the alt-text LEFT JOIN keeps
            // documents that have no alt-text row in this language.
            sTables = $@"{sTables}
                INNER JOIN tdWPTextDocuments ON tdWPTextDocuments.TextID=tdWPTexts.TextID
                INNER JOIN tdDocuments ON tdDocuments.DocumentID = tdWPTextDocuments.DocumentID
                LEFT JOIN tdWPDocumentAltTexts ON tdWPDocumentAltTexts.DocumentID=tdDocuments.DocumentID AND tdWPDocumentAltTexts.LanguageID={sProfileLanguage.gs2Sql()}";

            string sDocumentClause = msGetDocumentClause();
            if (!string.IsNullOrEmpty(sDocumentClause)) sClause = sClause.gsClauseAnd(sDocumentClause);

            sClause = sClause.gsClauseAnd("(tdWPDocumentAltTexts.AltText IS NULL OR tdWPDocumentAltTexts.AltText = '')");

            FastRecordset oProducts = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdWPTexts.TextID, tdDocuments.DocumentID, tdDocuments.DocumentDesc", sTables, sClause, string.Empty, "tdWPTexts.TextID");
            while (!oProducts.EOF)
            {
                // Column 0 is the text ID, column 1 the document ID for the link, column 2 the
                // description.
                mlWriteTaskResult(oProducts[0].sValue, iWPTEXTID, $"alt-Text fehlt ({sProfileLanguage}) Dokument: {oProducts[2].sValue}", $"/IE50/webportal/Base/Documents/AltTexts/DocumentAltTextsMain.aspx?DocumentID={oProducts[1].lValue}");
                oProducts.MoveNext();
            }
        }

        /// <summary>
        /// Prüft PortalTexte auf fehlende Direktnamen oder Metawerte
        /// </summary>
        private void mPortalTextsWithoutCallNameOrMetaValue(string sField)
        {
            // Checks one column (DirectCallName, MetaDescription or MetaKeywords) of the text
            // content in the profile language.
            string sTables = string.Empty;
            string sClause = string.Empty;
            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Target-File
            string sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPTexts&RecordID=";

            mGetWPTextSQL(ref sTables, ref sClause);

            // Da z.B. der Meta-Eintrag als Pflichteintrag für die Webshop-Spracheinstellungen 
            // immer vorhanden sein muss wird als Prüfung der Inhalt auf leer oder Null benutzt

            sTables = $@"{sTables}
                INNER JOIN tdWPTextContents ON tdWPTextContents.TextID=tdWPTexts.TextID AND tdWPTextContents.LanguageID={sProfileLanguage.gs2Sql()}";

            // Only the text ID is selected; it is used both as RecordID and in the edit link.
            string sClient = "tdWPTexts.TextID";            
            // sField is inserted as a column name of tdWPTextContents; empty and NULL are both
            // reported.
            sClause = sClause.gsClauseAnd($"(tdWPTextContents.{sField}= '' OR tdWPTextContents.{sField} IS NULL)");

            string sDescription = $" fehlt ({sProfileLanguage})";
            // The German label for the message is chosen from the field name; other names give
            // only " fehlt (language)".
            switch (sField)
            {
                case "MetaDescription":
                    sDescription = $"Meta-Beschreibung{sDescription}";
                    break;
                case "MetaKeywords":
                    sDescription = $"Meta-Keywords{sDescription}";
                    break;
                case "DirectCallName":
                    sDescription = $"Direktname{sDescription}";
                    break;
                default:
                    break;
            }

            FastRecordset oTexts = DataMethods.gfrsGetFastRecordset(moClientInfo, sClient, sTables, sClause, string.Empty, "tdWPTexts.TextID");
            while (!oTexts.EOF)
            {
                // The link uses the numeric value of the ID and the RecordID the text value.
                mlWriteTaskResult(oTexts[0].sValue, iWPTEXTID, sDescription, $"{sTargetFile}{oTexts[0].lValue}");
                oTexts.MoveNext();
            }

            oTexts.Close();
        }

        /// <summary>
        /// Sets tdWPTexts as the base table and adds the text catalog, text group and active
        /// filters from the task group settings to sClause.
        /// </summary>
        private void mGetWPTextSQL(ref string sTables, ref string sClause)
        {
            sTables = $"tdWPTexts";

            // A text catalog restricts the check to the texts listed for that catalog name.
            if (!string.IsNullOrEmpty(oTaskGroupSettings.get_sProp("TextCatalog", "")))
                sClause = sClause.gsClauseAnd($"tdWPTexts.TextID IN (Select C.TextID FROM tdWPTextCatalogTexts C WHERE C.CatalogName = {oTaskGroupSettings.get_sProp("TextCatalog", "").gs2Sql()})");

            if (!string.IsNullOrEmpty(oTaskGroupSettings.get_sProp("Textgroup", "")))
            {
                string sTextgroup = oTaskGroupSettings.get_sProp("Textgroup", "");
                bool bSubGroups = oTaskGroupSettings.get_bProp("SubGroups", false);

                if (bSubGroups)
                {
                    // With SubGroups and a found GroupTree value, every group whose tree starts
                    // with it is included; otherwise only the named group.
                    string sTree = DataMethods.gsGetDBValue(moClientInfo, "GroupTree", "tdWPTextGroups", $"GroupName={sTextgroup.gs2Sql()}");
                    if (!string.IsNullOrEmpty(sTree))
                        sClause = sClause.gsClauseAnd($"tdWPTexts.TextGroup IN (SELECT G.GroupName from tdWPTextGroups G WHERE G.GroupTree like '{sTree}%')");
                    else
                        sClause = sClause.gsClauseAnd($"tdWPTexts.TextGroup={sTextgroup.gs2Sql()}");
                }
                else
                    sClause = sClause.gsClauseAnd($"tdWPTexts.TextGroup={sTextgroup.gs2Sql()}");
            }

            // InActive -1 marks an inactive text; OnlyActiveTexts keeps all others.
            bool bOnlyActiveRecords = oTaskGroupSettings.get_bProp("OnlyActiveTexts", false);
            if (bOnlyActiveRecords)
                sClause = sClause.gsClauseAnd("tdWPTexts.InActive <> -1");            
        }


        /// <summary>
        /// Prüft PortalTextgruppen auf fehlende Direktnamen oder Meta-Werte
        /// </summary>
        private void mPortalTextGroupWithoutCallNameOrMetaValue(string sField)
        {
            // Checks text groups for an empty direct name or meta value in the profile language;
            // the group name is both the record ID and the link parameter.
            string sTables = string.Empty;
            string sClause = string.Empty;
            string sClient = string.Empty;

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Target-File
            string sTargetFile = "/IE50/webportal/Base/WPTexts/WPTextGroupDirectNames/WPTextGroupDirectNamesMain.aspx?WPTextGroupName=";

            sClient = "tdWPTextGroups.GroupName";
            // Assigns sTables, so the language join below must follow this call.
            mGetWPTextGroupSQL(ref sTables, ref sClause);

            // Textgruppen ohne Eintrag in tdWPTextGroupDirectNames werden durch den LEFT JOIN trotzdem geliefert
            sTables = $@"{sTables}
                LEFT JOIN tdWPTextGroupDirectNames ON tdWPTextGroupDirectNames.TextGroupName=tdWPTextGroups.GroupName AND tdWPTextGroupDirectNames.Language={sProfileLanguage.gs2Sql()}";

            // sField is a column of tdWPTextGroupDirectNames; NULL covers groups with no row for
            // the language.
            sClause = sClause.gsClauseAnd($"(tdWPTextGroupDirectNames.{sField}= '' OR tdWPTextGroupDirectNames.{sField} IS NULL)");

            string sDescription = $" fehlt ({sProfileLanguage})";
            // Label for the message by field name; other names give only " fehlt (language)".
            switch (sField)
            {
                case "MetaDescription":
                    sDescription = $"Meta-Beschreibung{sDescription}";
                    break;
                case "MetaKeywords":
                    sDescription = $"Meta-Keywords{sDescription}";
                    break;
                case "DirectCallName":
                    sDescription = $"Direktname{sDescription}";
                    break;
                default:
                    break;
            }

            FastRecordset oTexts = DataMethods.gfrsGetFastRecordset(moClientInfo, sClient, sTables, sClause, string.Empty, "tdWPTextGroups.GroupName");
            while (!oTexts.EOF)
            {
                // The group name goes into the link as is, without URL encoding.
                mlWriteTaskResult(oTexts[0].sValue, iWPTEXTGROUP, sDescription, $"{sTargetFile}{oTexts[0].sValue}");
                oTexts.MoveNext();
            }

            oTexts.Close();
        }

        /// <summary>
        /// Sets tdWPTextGroups as base table and filters by the task group's Textgroup setting,
        /// optionally with all groups below it in the tree.
        /// </summary>
        private void mGetWPTextGroupSQL(ref string sTables, ref string sClause)
        {
            sTables = $"tdWPTextGroups";

            if (!string.IsNullOrEmpty(oTaskGroupSettings.get_sProp("Textgroup", "")))
            {
                string sTextgroup = oTaskGroupSettings.get_sProp("Textgroup", "");
                bool bSubGroups = oTaskGroupSettings.get_bProp("SubGroups", false);

                if (bSubGroups)
                {
                    // The tree value of the chosen group is used as a LIKE prefix; an empty value
                    // falls back to the exact group name.
                    string sTree = DataMethods.gsGetDBValue(moClientInfo, "GroupTree", "tdWPTextGroups", $"GroupName={sTextgroup.gs2Sql()}");
                    if (!string.IsNullOrEmpty(sTree))
                        sClause = sClause.gsClauseAnd($"tdWPTextGroups.GroupName IN (SELECT G.GroupName from tdWPTextGroups G WHERE G.GroupTree like '{sTree}%')");
                    else
                        sClause = sClause.gsClauseAnd($"tdWPTextGroups.GroupName={sTextgroup.gs2Sql()}");
                }
                else
                    sClause = sClause.gsClauseAnd($"tdWPTextGroups.GroupName={sTextgroup.gs2Sql()}");
            }
        }






        /// <summary>
        /// Prüft Onlinehilfethemen auf fehlenden direktnamen
        /// </summary>
        private void mHelpTopicsWithoutDirectCallName()
        {
            // Lists help topics without a direct name in the profile language, optionally only
            // active ones.
            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // LEFT JOIN on the language, so a topic with no description row counts as missing; the
            // LanguageID column in the ON clause has no table name.
            string sTables = $"tdHelpTopics LEFT JOIN tdHelpTopicDesc ON tdHelpTopicDesc.TopicID=tdHelpTopics.TopicID AND LanguageID={sProfileLanguage.gs2Sql()}";
            string sFields = "tdHelpTopics.TopicID";
            string sClause = "(tdHelpTopicDesc.DirectCallName = '' OR tdHelpTopicDesc.DirectCallName IS NULL)";
            // InActive -1 marks an inactive topic; OnlyActiveTopics keeps all others.
            if (oTaskGroupSettings.get_bProp("OnlyActiveTopics", false))
                sClause = sClause.gsClauseAnd("tdHelpTopics.InActive <> -1");

            // Unlike the other calls, the topic ID is passed as the fifth argument instead of the
            // sixth.
            FastRecordset oTexts = DataMethods.gfrsGetFastRecordset(moClientInfo, sFields, sTables, sClause, "tdHelpTopics.TopicID");
            while (!oTexts.EOF)
            {
                // The numeric topic ID is appended to the help editor link.
                mlWriteTaskResult(oTexts[0].sValue, iONLINEHELPTOPIC, $"Direktname fehlt ({sProfileLanguage})", $"/IE50/webportal/help/helpmain/helpmain.aspx?TopicID={oTexts[0].lValue}");
                oTexts.MoveNext();
            }

            oTexts.Close();
        }


        /// <summary>
        /// Ermittelt, ob Text-Werte für Portalseiten unvollständig sind - PortalTitle, MetaWerte, OpenGraph und TwitterCard wären möglich
        /// </summary>
        /// <param name="sType"></param>
        private void mWPPagesWithoutTextValue(string sType)
        {
            // Checks one page text in the profile language (PageTitle, MetaKeywords,
            // MetaDescription, OpenGraph or TwitterCard); each page without a usable value becomes
            // one result.
            string sTables = string.Empty;
            string sClause = string.Empty;
            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");
            string sDescription = string.Empty;

            // Target-File
            string sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPPages&RecordID=";

            // Sets tdWPPages with the portal filter; the page-text join is appended after it.
            mGetWPPageSQL(ref sTables, ref sClause);

            // In dieser Tabelle gibt es alle Werte (TextName) in allen Sprachen (z.B. wird dort der deutsche Direktname im kommentierten Orginalfeld DirectCallName eingetragen)
            sTables = $@"{sTables}
                LEFT JOIN tdWPPageTexts ON tdWPPageTexts.PageID=tdWPPages.PageID AND tdWPPageTexts.LanguageID={sProfileLanguage.gs2Sql()}";

            // Each case appends "AND …" to sTables; this only works because the LEFT JOIN on
            // tdWPPageTexts is the last part of the text, so the conditions extend its ON clause.
            // Pages without a matching row still come back with NULL values and are reported.
            switch (sType)
            {
                case "PageTitle":
                    sTables += " AND TextName='PageTitle'";
                    // The title is read from TextContent, where NULL and empty both count as
                    // missing.
                    sClause = sClause.gsClauseAnd("(tdWPPageTexts.TextContent IS NULL OR tdWPPageTexts.TextContent = '')");
                    sDescription = $"Seitentitel fehlt ({sProfileLanguage})";
                    break;
                case "MetaKeywords":
                    sTables += " AND TextName='metatag_keywords'";
                    // For the meta texts the value is in TextContentLong and only NULL counts as
                    // missing; an empty string is not reported.
                    sClause = sClause.gsClauseAnd("(tdWPPageTexts.TextContentLong IS NULL)");
                    sDescription = $"Meta-Keywords fehlt ({sProfileLanguage})";
                    break;
                case "MetaDescription":
                    sTables += " AND TextName='metatag_description'";
                    sClause = sClause.gsClauseAnd("(tdWPPageTexts.TextContentLong IS NULL)");
                    sDescription = $"Meta-Beschreibung fehlt ({sProfileLanguage})";
                    break;
                case "OpenGraph":
                    // Open Graph rows are found by a TextName prefix plus TextContent 'property';
                    // each such row with a NULL value can give its own result for the same page.
                    sTables += " AND TextName like 'metatag_og:%' AND tdWPPageTexts.TextContent='property'";
                    sClause = sClause.gsClauseAnd("(tdWPPageTexts.TextContentLong IS NULL)");
                    sDescription = $"Open Graph (og:) Angabe fehlt ({sProfileLanguage})";
                    break;
                case "TwitterCard":
                    // Twitter rows are found by a TextName prefix plus TextContent 'name'.
                    sTables += " AND TextName like 'metatag_twitter:%' AND tdWPPageTexts.TextContent='name'";
                    sClause = sClause.gsClauseAnd("(tdWPPageTexts.TextContentLong IS NULL)");
                    sDescription = $"Twitter-Card (twitter:card) Angabe fehlt ({sProfileLanguage})";
                    break;
                // Another type adds no text filter and leaves the description empty.
                default:
                    break;
            }


            FastRecordset oPages = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdWPPages.PageID", sTables, sClause, string.Empty, "tdWPPages.PageID");
            while (!oPages.EOF)
            {
                // The page ID is the record, and its numeric value is appended to the page editor
                // link.
                mlWriteTaskResult(oPages[0].sValue, iWPPAGE, sDescription, $"{sTargetFile}{oPages[0].lValue}");
                oPages.MoveNext();
            }
        }


        /// <summary>
        /// Ermittelt, ob der Canonical-Link für Portalseiten unvollständig ist
        /// </summary>
        private void mWPPagesWithoutCanonicalURL()
        {
            // Checks CanonicalURL on the page row itself, so no language join is needed and the
            // message names no language.
            string sTables = string.Empty;
            string sClause = string.Empty;

            // Target-File
            string sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPPages&RecordID=";

            mGetWPPageSQL(ref sTables, ref sClause);

            // NULL and empty both count as missing.
            sClause = sClause.gsClauseAnd("(tdWPPages.CanonicalURL IS NULL OR tdWPPages.CanonicalURL = '')");

            string sDescription = "CanonicalURL fehlt";

            FastRecordset oPages = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdWPPages.PageID", sTables, sClause, string.Empty, "tdWPPages.PageID");
            while (!oPages.EOF)
            {
                // One result per page of the profile's portal, filtered as set in mGetWPPageSQL.
                mlWriteTaskResult(oPages[0].sValue, iWPPAGE, sDescription, $"{sTargetFile}{oPages[0].lValue}");
                oPages.MoveNext();
            }

            oPages.Close();
        }

        /// <summary>
        /// Prüft Portalseiten auf fehlende Direktnamen
        /// </summary>
        private void mWPPagesWithoutDirectCallName()
        {
            // Lists pages of the portal that have no page name in the profile language.
            string sTables = string.Empty;
            string sClause = string.Empty;

            // Target-File
            string sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPPages&RecordID=";

            mGetWPPageSQL(ref sTables, ref sClause);

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Seitennamen passend zur Sprache, die aktuell in der Auswahl steht - LanguageCode wird weggelassen, da in einer anderen Tabelle
            sTables = $@"{sTables}
                LEFT JOIN tdWPPageNames ON tdWPPageNames.PageID=tdWPPages.PageID AND tdWPPageNames.LanguageID={sProfileLanguage.gs2Sql()}";
            // NULL also covers pages with no tdWPPageNames row for the language, because of the
            // LEFT JOIN.
            sClause = sClause.gsClauseAnd("(tdWPPageNames.PageName IS NULL OR tdWPPageNames.PageName = '')");

            FastRecordset oPages = DataMethods.gfrsGetFastRecordset(moClientInfo, "tdWPPages.PageID", sTables, sClause, string.Empty, "tdWPPages.PAgeID");
            while (!oPages.EOF)
            {
                // The page ID is stored as RecordID and appended to the page editor link.
                mlWriteTaskResult(oPages[0].sValue, iWPPAGE, $"Direktname fehlt ({sProfileLanguage})", $"{sTargetFile}{oPages[0].lValue}");
                oPages.MoveNext();
            }
        }

        /// <summary>
        /// Prüft Portalseiten auf mehrfach verwendete Direktnamen
        /// </summary>
        private void mWPPagesWithDoubleDirectCallNames()
        {
            // Works in two passes: first collect names that occur more than once on the portal's
            // pages across all languages, then report the pages that use one of these names in the
            // profile language.
            string sFields = string.Empty;
            string sTables = string.Empty;
            string sClause = string.Empty;
            string sGroup = string.Empty;
            string sClause2 = string.Empty;

            // The portal and container-page filters apply to both passes.
            mGetWPPageSQL(ref sTables, ref sClause);

            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            // Seitennamen passend zur Sprache, die aktuell in der Auswahl steht - LanguageCode wird weggelassen, da in einer anderen Tabelle
            // Porblem: es bleiben alle Sprachen übrig (ok, da diese prozedru nicht an die Sprache gebunden ist) :-/
            sTables = $"{sTables} LEFT JOIN tdWPPageNames ON tdWPPageNames.PageID=tdWPPages.PageID ";

            sFields = "tdWPPageNames.PageName";
            sGroup = "tdWPPageNames.PageName";
            // Pages without any name row would give NULL in the LEFT JOIN; this condition removes
            // them before grouping.
            sClause = sClause.gsClauseAnd($"tdWPPageNames.PageName IS NOT NULL");
            sClause2 = "COUNT(tdWPPageNames.PageName) > 1";
            string sOrder = "tdWPPageNames.PageName";
            // Example: page 1 named "home" in one language and page 2 named "home" in another give
            // COUNT 2, so "home" is collected.
            FastRecordset oDC = DataMethods.gfrsGetFastRecordsetDirect(moClientInfo, $" SELECT {sFields} FROM {sTables} WHERE {sClause} GROUP BY {sGroup} HAVING {sClause2} ORDER BY {sOrder}");
            string sPageNames = string.Empty;
            while (!oDC.EOF)
            {
                // Builds a comma list of quoted names, e.g. two hits give "'a','b'", which is used
                // in the IN filter below.
                if (!string.IsNullOrEmpty(sPageNames)) sPageNames += ",";
                sPageNames += oDC[0].sValue.gs2Sql();
                oDC.MoveNext();
            }
            
            // Without duplicates there is nothing to report, and an empty IN list would not be
            // valid SQL.
            if (string.IsNullOrEmpty(sPageNames)) return;

            // Target-File
            string sTargetFile = "/IE50/Base/BaseEditMain.aspx?EditName=BaseWPPages&RecordID=";

            // Second pass: same tables and filters plus the profile language and the collected
            // names; with the example above and page 1's language as profile language, only page 1
            // is reported.
            oDC = DataMethods.gfrsGetFastRecordset(moClientInfo, $"tdWPPAges.PAgeID, tdWPPageNames.PageNAme", sTables, $"{sClause.gsClauseAnd($"tdWPPageNames.LanguageID={sProfileLanguage.gs2Sql()}").gsClauseAnd($"tdWPPageNames.PageName IN ({sPageNames})")}", string.Empty, "tdWPPages.PAgeID");
            while (!oDC.EOF)
            {
                // The message repeats the duplicate name; the link opens the page editor for that
                // page.
                mlWriteTaskResult(oDC[0].sValue, iWPPAGE, $"Direktname ({sProfileLanguage}) \"{oDC[1].sValue}\" doppelt in: Portalseite", $"{sTargetFile}{oDC[0].lValue}");
                oDC.MoveNext();
            }
        }

        /// <summary>
        /// Overwrites sTables with tdWPPages and adds a PortalID filter taken from the profile
        /// settings; a missing PortalID gives 0.
        /// </summary>
        private void mGetWPPageSQL(ref string sTables, ref string sClause)
        {
            sTables = $"tdWPPages ";

            int lPortalID = oProfileSettings.get_lProp("PortalID", 0);
            sClause = sClause.gsClauseAnd("tdWPPages.PortalID=" + lPortalID);
            // With NoContainerPages set, pages with PageType 1 are left out.
            if (moTaskGroupSettings.get_bProp("NoContainerPages", false))
                sClause = sClause.gsClauseAnd("tdWPPages.PageType <> 1");
        }









        /// <summary>
        /// Portal ohne SEO-Einstellungen professionalisieren
        /// </summary>
        private void mPortalWithoutSEOSettings()
        {
            // Runs five checks on the profile's portal and writes one result per failed check, all
            // linked to the portal editor.
            int lPortalID = moProfileSettings.get_lProp("PortalID", 0);
            string sTargetFile = $"/ie50/webportal/portals/portalsmain.aspx?PortalID={lPortalID}";

            // Reads all columns of the portal row; the checks below read single columns by name.
            Recordset oRST = DataMethods.grsGetDBRecordset(moClientInfo, "*", "tdWPPortals", $"PortalID={lPortalID}");

            // ErrorPageNotFound 0 counts as no 404 error page.
            if (oRST["ErrorPageNotFound"].lValue == 0)
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "Fehlerseite für 'nicht gefunden' (404) fehlt", sTargetFile);

            // Empty or missing link URLs are reported separately for normal and SSL links.
            if (string.IsNullOrEmpty(oRST["LinkURL"].sValue))
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "URL-Rewrite: 'Individuelle URL für Links' fehlt", sTargetFile);

            if (string.IsNullOrEmpty(oRST["LinkURLSSL"].sValue))
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "URL-Rewrite: 'Individuelle URL für SSL-Links' fehlt", sTargetFile);

            // Reported when the portal does not add the language meta tag automatically.
            if (!oRST["AddLanguageMetaTag"].bValue)
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "Metatag 'language' wird nicht automatisch hinzufügt", sTargetFile);

            // Compressor Prüfung
            if (!GeneralProperties.gbGetGeneralProperty(moClientInfo, "PortalHasCompressedCSS_" + lPortalID, false))
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "Die CSS-Dateien sind nicht komprimiert", sTargetFile);
        }

        /// <summary>
        /// Portal ohne Device professionalisieren
        /// </summary>
        private void mPortalWithoutDevices()
        {
            // Two independent checks on the portal: device assignments, then device-dependent
            // formats.
            int lPortalID = moProfileSettings.get_lProp("PortalID", 0);
            string sTargetFile = $"/ie50/webportal/portals/portalsmain.aspx?PortalID={lPortalID}";

            // No row in tdWPPortalDevices for the portal means no devices are assigned.
            if (!DataMethods.gbDBExists(moClientInfo, "*", "tdWPPortalDevices", $"PortalID={lPortalID}"))
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "Dem Portal wurden keine Devices zugewiesen", sTargetFile);

            // Only formats of this portal with a DeviceName count.
            if (!DataMethods.gbDBExists(moClientInfo, "*", "tdWPFormats", $"PortalID={lPortalID} AND DeviceName IS NOT NULL"))
                mlWriteTaskResult(lPortalID.ToString(), iWPPORTAL, "Das Portal hat keine deviceabhängigen Formate", sTargetFile);
        }

        /// <summary>
        /// Checks elements on the portal's pages for required settings. The list built here depends
        /// on lType; the queries only load elements of the listed types, and each element is
        /// compared with the settings of its own type.
        /// </summary>
        private void mPortalElementsWithoutRequiredSetting(int lType)
        {
            // The language is used only for element texts read through EditTools.
            string sProfileLanguage = oProfileSettings.get_sProp("LanguageID", "");

            List<ElementSettingHelper> aoSettings = new List<ElementSettingHelper>();
            // Alt-Text erzwingen
            switch (lType)
            {
                // Most types need a property set to "true"; type 175 uses the property name
                // "AltText", the others "ForceAltText".
                case 1: // Bildelement
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 175, sRequiredProperty = "AltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 66, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 163, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 36, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 158, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 161, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 162, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 99, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 115, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 146, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 189, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 75, sRequiredProperty = "ForceAltText", sRequiredValue = "true", sPropertyDesc = "alt-Text erzwingen" });

                    // Beschreibungstext
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 6, sRequiredProperty = "TextShort_AltText", sPropertyDesc = "Beschreibungstext" });
                    // These types need a non-empty element text named AltText; the "TextShort_"
                    // prefix marks them as texts, not properties.
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 13, sRequiredProperty = "TextShort_AltText", sPropertyDesc = "Beschreibungstext" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 35, sRequiredProperty = "TextShort_AltText", sPropertyDesc = "Beschreibungstext" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 121, sRequiredProperty = "TextShort_AltText", sPropertyDesc = "Beschreibungstext" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 59, sRequiredProperty = "TextShort_AltText", sPropertyDesc = "Beschreibungstext" });
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 61, sRequiredProperty = "TextShort_AltText", sPropertyDesc = "Beschreibungstext" });
                    break;
                case 2: // Linkelemente
                    // Link elements need a non-empty ShowTitle property.
                    aoSettings.Add(new ElementSettingHelper { lElementTypeID = 67, sRequiredProperty = "ShowTitle", sPropertyDesc = "Link-Title" });
                    break;
                default:
                    break;
            }

            // Lazy sequence of type IDs, turned into the IN list below, e.g. "67" for lType 2.
            IEnumerable<int> alElementTypeIDs = aoSettings.Select(oSetting => oSetting.lElementTypeID);
            
            int lPortalID = oProfileSettings.get_lProp("PortalID", 0);
            // Results link to the portal editor; page and element IDs are added to this link per
            // finding.
            string sTargetFile = $"/IE50/webportal/main/webportalmain.aspx?PortalID={lPortalID}";

            // Elemente auf den Seiten des Portals holen
            string sFields = "tdWPElements.ElementID, tdWPElements.ElementName, tdWPPages.PageID, tdWPPages.PageDesc, tdWPElementTypes.TypeID, tdWPElementTypes.TypeDesc";
            // Elements are joined to pages for the portal filter and the page description, and to
            // element types for the TypeID.
            string sTables = $"tdWPElements " +
                " INNER JOIN tdWPPages ON tdWPPages.PageID=tdWPElements.PageID " +
                " INNER JOIN tdWPElementTypes ON tdWPElementTypes.TypeID=tdWPElements.ElementType ";
            // Only elements of the portal's pages with one of the listed types are loaded, ordered
            // by element ID.
            string sClause = $"tdWPPages.PortalID={lPortalID} AND tdWPElements.ElementType IN ({string.Join(",", alElementTypeIDs)})";
            List<DynamicObject> aoElements = DataMethods.grsGetDBRecordset(moClientInfo, sFields, sTables, sClause, string.Empty, "tdWPElements.ElementID").goDynObjectList();

            // Elemente die Properties/Einstellungen holen
            sFields = "tdWPElementProperties.ElementID, tdWPElementProperties.PropertyName, tdWPElementProperties.PropertyValue";
            // Same tables and filter plus a LEFT JOIN on the properties, so all properties of
            // these elements are loaded in one query; elements without properties give a row with
            // NULL name.
            sTables = $"{sTables} LEFT JOIN tdWPElementProperties ON tdWPElementProperties.ElementID=tdWPElements.ElementID ";
            // Loaded once, then searched in memory for each element instead of querying per
            // element.
            List<DynamicObject> aoProperties = DataMethods.grsGetDBRecordset(moClientInfo, sFields, sTables, sClause).goDynObjectList();

            // Jedes Element auf kritische Properties prüfen
            List<ElementSettingHelper> aoCurrentSettings = null;
            // Each element is matched with the settings of its TypeID; in the lists above each
            // type appears once.
            foreach (DynamicObject oElement in aoElements)
            {
                // FindAll compares with the element's TypeID, 0 when missing, which matches no
                // listed type.
                aoCurrentSettings = aoSettings.FindAll(x => x.lElementTypeID == oElement.get_lProp("TypeID", 0));
                foreach (ElementSettingHelper oRequiredSetting in aoCurrentSettings)
                {
                    string sValue = string.Empty;
                    // For text settings the prefix is stripped, "TextShort_AltText" becomes
                    // "AltText", and the element text in the profile language is read.
                    if (oRequiredSetting.sRequiredProperty.StartsWith("TextShort_"))
                    {
                        sValue = EditTools.gsGetElementText(moClientInfo, oElement.get_lProp("ElementID", 0), oRequiredSetting.sRequiredProperty.Replace("TextShort_", string.Empty), sProfileLanguage, false);
                    }
                    else
                    {
                        // For property settings the property is looked up by element ID and name;
                        // when none is found sValue stays empty.
                        DynamicObject oProperty = aoProperties.Find(x => x.get_lProp("ElementID", 0) == oElement.get_lProp("ElementID", 0) && x.get_sProp("PropertyName", "") == oRequiredSetting.sRequiredProperty);
                        if (oProperty != null) sValue = oProperty.get_sProp("PropertyValue", "");
                    }

                    // No required value: only an empty result is reported, e.g. a type 6 element
                    // with no alt text, or a link element whose ShowTitle is empty.
                    if (string.IsNullOrEmpty(oRequiredSetting.sRequiredValue))
                    {
                        if (string.IsNullOrEmpty(sValue)) mlWriteTaskResult(oElement.get_sProp("ElementID", ""), iWPELEMENT, $"Einstellung fehlt: \"{oRequiredSetting.sPropertyDesc}\" (Seite: {oElement.get_sProp("PageDesc", "")})", $"{sTargetFile}&PageID={oElement.get_lProp("PageID", 0)}&ElementID={oElement.get_lProp("ElementID", 0)}");
                    }
                    else
                    {
                        // With a required value, comparison ignores case: "True" passes for
                        // "true", while a missing property gives "" and is reported.
                        if (sValue.ToLower() != oRequiredSetting.sRequiredValue.ToLower()) mlWriteTaskResult(oElement.get_sProp("ElementID", ""), iWPELEMENT, $"Einstellung fehlt: \"{oRequiredSetting.sPropertyDesc}\" (Seite: {oElement.get_sProp("PageDesc", "")})", $"{sTargetFile}&PageID={oElement.get_lProp("PageID", 0)}&ElementID={oElement.get_lProp("ElementID", 0)}");
                    }
                }
            }

        }


    }

}
