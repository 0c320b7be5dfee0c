/*
 * Runs a set of periodic maintenance jobs for the web portal each time the host raises the event
 * handled by OnBefore. Each job reads its own schedule or switch from general properties, a global
 * user preference or portal rows. It then does a bounded batch of work, such as a page of
 * products, TOP 300 documents, TOP 200 files, TOP 50 passwords or TOP 20 notifications. Progress
 * is written back to the database, so the next call picks up where the last one stopped. The jobs
 * share no fields; their state lives in tables such as tsTempGeneral and
 * tdWebShopProducts.LastSearchCache and in general properties such as WebPortalPwdConvertNext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.FrontendApp.AspGeneral;
using dorrador.FrontendApp.AspGeneral.FileImport;
using dorrador.FrontendApp.AspGeneral.Tools;
using static dorrador.FrontendApp.AspGeneral.DocMainTools;
using XmlDocument = dorrador.Sys.Xml.XmlDocument;
using dorrador.FrontendApp.WebPortal.Base;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
    /// <summary>
    /// Implements ISysEvents2 so the event system can call it. It holds no fields, so every job
    /// works only from the ClientInfo passed in and from database state.
    /// </summary>
    public class TimerService : ISysEvents2
    {
        /// <summary>
        /// Runs the jobs in a fixed order on every call. None of them touches bCancel or sMsg, so
        /// the event is never cancelled here, and an exception thrown by one job stops the jobs
        /// after it.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            mCompressCSSFiles(oClientInfo);
            mConvertPassword(oClientInfo);
            mAnonymizieIPs(oClientInfo);
            mAutomaticSiteMap(oClientInfo);
            mProccessPlanedProductDocBulkImport(oClientInfo);
            mConvertWebshopDocumentImages(oClientInfo);
            mSendProductNotifications(oClientInfo);
            mUpdateProductSearchCache(oClientInfo);
        }

        /// <summary>
        /// Refills tdWPProductSearchCache for products whose LastSearchCache is empty or too old,
        /// for each portal flagged with UseProductSearchCache=-1. For each chosen product, every
        /// non-empty selected column becomes one SearchTerm row in language D.
        /// </summary>
        private void mUpdateProductSearchCache(ClientInfo oClientInfo)
        {
            // The property value 0 falls back to 500. This value both stops the portal loop once
            // the processed count reaches it and sets the page size requested for each portal.
            int lProductCount = GeneralProperties.glGetGeneralProperty(oClientInfo, "WPProductSearchCacheAmount");
            if (lProductCount == 0)
                lProductCount = 500;
            // Age in days after which a cached product is refreshed. At 0 or below, only products
            // that were never cached are picked.
            int lTimeSpan = GeneralProperties.glGetGeneralProperty(oClientInfo, "WPProductSearchCacheDuration");
            int lProductsCompleted = 0;
            // The language is fixed to D, both for the description joins and for the LanguageID
            // stored with each cache row.
            string sLanguage = "D";
            int lExportCatalogID;
            string sCatalogTree = string.Empty;
            string sClause2 = string.Empty;
            //aktuelle TimerService funktionalität nutzen beim auflisten der Produkte -> Hinzufügen der Aktualisierungszeit und BackEndSuchfelder.
            FastRecordset Cache = DataMethods.gfrsGetFastRecordset(oClientInfo, "PortalID, ProductSearchCacheStartCatalog, ProductSearchCacheFields",
                "tdWPPortals", "UseProductSearchCache=-1", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // No portal uses the search cache, so there is nothing to do.
            if (Cache.EOF)
                return;

            // Joins the product, webshop, description, attribute, manufacturer, state and
            // direct-name tables, so the FieldSQL expressions from tdWPSearchProductFields can
            // refer to columns of any of them.
            string sFromSql = "tdProducts   " +
                                "INNER JOIN tdWebShopProducts ON tdProducts.ProductID=tdWebShopProducts.ProductID " +
                                "LEFT JOIN tdWebShopProductDesc ON tdProducts.ProductID=tdWebShopProductDesc.ProductID AND tdWebShopProductDesc.Language=$LanguageID$ " +
                                "LEFT JOIN tdProductDesc ON tdProducts.ProductID=tdProductDesc.ProductID AND tdProductDesc.Language=$LanguageID$ " +
                                "LEFT JOIN tdAttributeValues ON tdProducts.ProductID=tdAttributeValues.RecordID AND tdAttributeValues.EntityID=2000 " +
                                "LEFT JOIN tdManufacturers ON tdProducts.ManufacturerID=tdManufacturers.ManufacturerID " +
                                "LEFT JOIN tdProductStates ON tdProducts.ProductState=tdProductStates.StateID " +
                                "LEFT JOIN tdWebShopProductDirectNames ON tdProducts.ProductID=tdWebShopProductDirectNames.ProductID AND tdWebShopProductDirectNames.LanguageID=$LanguageID$";
            // Replaces every $LanguageID$ placeholder with the quoted language code.
            sFromSql = sFromSql.Replace("$LanguageID$", sLanguage.gs2Sql());
            // ProductID always comes first; it is used as the key and skipped when the cache rows
            // are written.
            string sSelect = "tdProducts.ProductID";
            while (!Cache.EOF)
            {
                if (lProductsCompleted >= lProductCount)
                    break;

                // ProductSearchCacheFields holds field IDs separated by semicolons, which are
                // turned into a comma list for IN. For example, "4;7;-1" becomes "FieldID IN
                // (4,7,-1)".
                FastRecordset Fields = DataMethods.gfrsGetFastRecordsetCache(oClientInfo, "FieldSQL", "tdWPSearchProductFields", "FieldID IN (" + Cache.Fields[2].sValue.Replace(";", ",") + ")",
                                                      "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Goes on when real field rows exist or when the list holds a minus sign, so a
                // portal that only uses the negative codes still gets a select list.
                if (!Fields.EOF || Cache.Fields[2].sValue.Contains("-"))
                {
                   while(!Fields.EOF)
                   {
                        sSelect += "," + Fields.Fields[0].sValue;
                        Fields.MoveNext();
                   }
                   // Substring tests on the raw list map "-1" to MetaKeywords, "-2" to
                   // MetaDescription and "-3" to DirectCallName of tdWebShopProductDirectNames.
                   if (Cache.Fields[2].sValue.Contains("-1")) sSelect += ",tdWebShopProductDirectNames.MetaKeywords";
                   if (Cache.Fields[2].sValue.Contains("-2")) sSelect += ",tdWebShopProductDirectNames.MetaDescription";
                   if (Cache.Fields[2].sValue.Contains("-3")) sSelect += ",tdWebShopProductDirectNames.DirectCallName";
                   // Products that were never cached are always eligible.
                   sClause2 = " tdWebShopProducts.LastSearchCache IS NULL ";
                   // With lTimeSpan 7, the filter becomes "(LastSearchCache IS NULL OR
                   // LastSearchCache < now minus 7 days)".
                   if (lTimeSpan > 0)
                      sClause2 = "(" + sClause2 + " OR tdWebShopProducts.LastSearchCache < " + System.DateTime.Now.AddDays(-lTimeSpan).gs2Sql(true) + ") ";

                   // ProductSearchCacheStartCatalog, when greater than 0, limits the products to
                   // one catalog subtree.
                   lExportCatalogID = Cache.Fields[1].lValue;
                   if (lExportCatalogID > 0)
                      sCatalogTree = DataMethods.gsGetDBValue(oClientInfo, "CatalogTree", "tdProductCatalogs", "CatalogID=" + lExportCatalogID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // The LIKE 'tree%' prefix match takes in products of the start catalog and of
                    // every catalog whose CatalogTree begins with the same path, so child catalogs
                    // are included.
                    if (!string.IsNullOrEmpty(sCatalogTree))
                    {
                        sClause2 = sClause2.gsClauseAnd("tdProducts.ProductID IN (SELECT CP.ProductID FROM tdProductCatalogProducts CP INNER JOIN tdProductCatalogs C ON C.CatalogID = CP.CatalogID " +
                                        "WHERE C.CatalogTree like " + (sCatalogTree + "%").gs2Sql() + ")");
                    }


                    // Always asks for page 1, ordered by ProductID. Each handled product gets a
                    // new LastSearchCache and drops out of the filter, so page 1 of the next call
                    // holds the products that follow.
                    Recordset Products = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, lProductCount, sSelect, sFromSql, sClause2, string.Empty, "tdWebShopProducts.ProductID", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // Adds the products of this page to the count checked against lProductCount at
                    // the top of the loop.
                    lProductsCompleted += Products.RecordCount;
                    while (!Products.EOF)
                    {
                        // The product's old cache rows are deleted before the new inserts, so
                        // repeated runs do not pile up rows. The timestamp update then removes the
                        // product from the next selection.
                        DataMethods2.glDBDelete(oClientInfo, "tdWPProductSearchCache", "ProductID=" + Products["ProductID"].lValue.ToString());
                        DataMethods2.glDBUpdate(oClientInfo, "tdWebShopProducts", "LastSearchCache=" + System.DateTime.Now.gs2Sql(true),
                            "ProductID=" + Products["ProductID"].lValue.ToString());
                        // Each column other than ProductID with a non-empty value becomes its own
                        // row, with a fresh EntryID from glGetNextRecordID and the value cut to
                        // 1024 characters.
                        foreach (Field Field in Products.Fields)
                        {
                            if (Field.Name == "ProductID")
                                continue;
                            if (Field.sValue == string.Empty)
                                continue;

                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdWPProductSearchCache (EntryID, ProductID, LanguageID, SearchTerm) VALUES (" +
                                RecordID.glGetNextRecordID(oClientInfo, "tdWPProductSearchCache").ToString() + "," + Products["ProductID"].lValue.ToString() + "," +
                                sLanguage.gs2Sql() + "," + Field.sValue.Left(1024).gs2Sql() + ")");
                        }
                        Products.MoveNext();
                    }
                }
                // Moves on to the next portal that uses the cache.
                Cache.MoveNext();
            }
        }

        /// <summary>
        /// Carries out a planned conversion of webshop document images, at most 300 documents per
        /// call. The plan's property value is a start time in ticks, and its memo holds the XML
        /// form parameters. Converted document IDs are stored in tsTempGeneral with TempType
        /// ConvertedImageSizeDoc, which keeps them out of later batches. Once no documents remain,
        /// the job optionally creates a task, empties those temp rows and resets the plan.
        /// </summary>
        private void mConvertWebshopDocumentImages(ClientInfo oClientInfo)
        {
            long lEnd = GeneralProperties.gsGetGeneralProperty(oClientInfo, "WebshopImageConvertPlan").glCLong();
            // Work starts only after the current time in ticks has passed the stored start value.
            if (DateTime.Now.Ticks > lEnd)
            {
                string sXmlParams = GeneralProperties.gsGetGeneralPropertyMemo(oClientInfo, "WebshopImageConvertPlan");
                // A plan without XML parameters cannot run, so the property is cleared.
                if (string.IsNullOrEmpty(sXmlParams))
                {
                    GeneralProperties.gbClearGeneralProperty(oClientInfo, "WebshopImageConvertPlan");
                    return;
                }

                XmlDocument oXML = new XmlDocument();
                oXML.loadXML(sXmlParams);
                string sClauseWhere = string.Empty;
                string sClauseTables = string.Empty;
                // DocMainTools fills in the table list and WHERE clause that select the documents
                // the plan covers, taken from the XML.
                DocMainTools.gGetImageConvertDocumentClause(oClientInfo, oXML, ref sClauseWhere, ref sClauseTables);

                // Left joins the IDs already converted and keeps only rows without a match. This
                // anti-join keeps documents done in earlier calls out of this batch and out of the
                // final count.
                sClauseTables += " LEFT JOIN (SELECT DISTINCT ID1 FROM tsTempGeneral WHERE TempType='ConvertedImageSizeDoc') as TempDocs ON TempDocs.ID1 = tdDocuments.DocumentID";
                sClauseWhere = sClauseWhere.gsClauseAnd("TempDocs.ID1 is null");

                XmlNode oXmlNode = oXML.documentElement;
                XmlNode oXmlNode2;

                int lOverrideType = 0;
                string sSizeNames = string.Empty;
                string sKeepResolutionSizes = string.Empty;
                string sNoEnlargeSizes = string.Empty;

                // Each option is optional, and an absent node keeps the default: override type 0
                // or an empty list. The // XPath finds the element at any depth.
                oXmlNode2 = oXmlNode.selectSingleNode("//cboOverrideType");
                if (oXmlNode2 != null)
                    lOverrideType = oXmlNode2.text.glCInt();

                oXmlNode2 = oXmlNode.selectSingleNode("//txtSizeNames");
                if (oXmlNode2 != null)
                    sSizeNames = oXmlNode2.text;

                oXmlNode2 = oXmlNode.selectSingleNode("//txtKeepResolutionSizes");
                if (oXmlNode2 != null)
                    sKeepResolutionSizes = oXmlNode2.text;

                oXmlNode2 = oXmlNode.selectSingleNode("//txtNoEnlargeSizes");
                if (oXmlNode2 != null)
                    sNoEnlargeSizes = oXmlNode2.text;


                // DISTINCT TOP 300 limits the batch and keeps a document from appearing twice when
                // the joins repeat it.
                FastRecordset documents = DataMethods.gfrsGetFastRecordset(oClientInfo, "distinct TOP 300 tdDocuments.DocumentID", sClauseTables, sClauseWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // Size names are separated by semicolons. An empty sSizeNames still gives a list
                // with one empty entry, because String.Split returns the whole string.
                var sizeList = sSizeNames.Split(';').ToList();
                var documentIdx = new List<int>();
                while (!documents.EOF)
                {
                    documentIdx.Add(documents.Fields[0].lValue);
                    documents.MoveNext();
                }
                // The numeric cboOverrideType value is cast directly to ImageConverterActionType.
                DocMainTools.bConvertWebshopImages(oClientInfo, documentIdx, (AspGeneral.ImageDocuments.ImageConverterActionType)lOverrideType, sizeList, sKeepResolutionSizes, sNoEnlargeSizes);

                // Marks every document of this batch as converted, under the current user's
                // initials, with a new record ID as MainID.
                foreach (var idx in documentIdx)
                {
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsTempGeneral (UserInitials, TempType, MainID, ID1) VALUES (" +
                        oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ",'ConvertedImageSizeDoc'," +
                        RecordID.glGetNextRecordID(oClientInfo, "tsTempGeneral").ToString() + "," +
                        idx.ToString() + ")");
                }
                // Recounts with the same clauses. The just-marked documents are now excluded, so 0
                // means the plan has covered everything.
                int lDocCount = DataMethods.glGetDBCount(oClientInfo, sClauseTables, sClauseWhere, "distinct tdDocuments.DocumentID", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (lDocCount == 0)
                {
                    string sTaskUser = string.Empty;

                    // The user for the completion task is optional, and no task is created when it
                    // is empty.
                    oXmlNode2 = oXmlNode.selectSingleNode("//cboTaskReadyUser");
                    if (oXmlNode2 != null)
                        sTaskUser = oXmlNode2.text;

                    if (!string.IsNullOrEmpty(sTaskUser))
                    {
                        Tasks.glCreateEntityTask(oClientInfo, "Bildgrößen für Webshop-Artikel umgerechnet", sTaskUser, string.Empty, null, "Es wurde alle angegebenen Bilder in die neuen Bildgrößen umgerechnet und den Webshop-Artikel hinzugefügt.");
                    }

                    // Temp Tabelle leeren
                    DataMethods2.glDBDelete(oClientInfo, "tsTempGeneral", "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND TempType ='ConvertedImageSizeDoc'");

                    // Plan zurücksetzen
                    GeneralProperties.gbClearGeneralProperty(oClientInfo, "WebshopImageConvertPlan");
                    // Clears both the property value and the memo, so a later call finds no XML
                    // and only clears the property again.
                    GeneralProperties.gbSetGeneralPropertyMemo(oClientInfo, "WebshopImageConvertPlan", string.Empty);
                }
            }
        }

        /// <summary>
        /// Imports product documents from a plan in chunks of up to 200 files. The plan is a global
        /// user preference (UserName '*') named ProductDocumentImportPlan_&lt;ticks&gt;; the suffix
        /// is the earliest start time, and PrefValue holds the FileImportSettings string.
        /// tdProductDocumentImportPlan lists the files still to import. The general property
        /// ProductDocumentImportRunning stores when the current chunk started and acts as a
        /// 15-minute lock.
        /// </summary>
        private void mProccessPlanedProductDocBulkImport(ClientInfo oClientInfo)
        {

            string sPref = DataMethods.gsGetDBValue(oClientInfo, "Preference", "tsUserPreferences", "UserName= '*' AND Preference like 'ProductDocumentImportPlan_%'",
                                        "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!string.IsNullOrWhiteSpace(sPref))
            {
                // Takes the text after the first underscore. For example,
                // "ProductDocumentImportPlan_123" gives "123", and a name without an underscore
                // gives "0".
                var timePos = sPref.Contains("_") ? sPref.Split('_')[1] : "0";

                var timeStop = timePos.IsNumeric() ? Convert.ToInt64(timePos) : 0;
                // A non-numeric or zero suffix makes the plan unusable, so its preference is
                // removed.
                if (timeStop == 0)
                {
                    DataMethods2.glDBDelete(oClientInfo, "tsUserPreferences", "UserName= '*' AND Preference like 'ProductDocumentImportPlan_%'");
                }
                else
                {
                    var running = GeneralProperties.gsGetGeneralProperty(oClientInfo, "ProductDocumentImportRunning");
                    DateTime runDate = DateTime.MinValue;
                    // An empty running mark leaves runDate at MinValue, so the lock counts as
                    // free.
                    if (!string.IsNullOrWhiteSpace(running))
                        runDate = new DateTime(Convert.ToInt64(running));

                    // Runs only after the plan's start time and when no chunk has started within
                    // the last 15 minutes. For example, a mark set at 10:00 blocks other calls
                    // until 10:15, even if that chunk never cleared it.
                    if (DateTime.Now.Ticks > timeStop && runDate.AddMinutes(15) < DateTime.Now) // Eine Bulk verarbeitung läuft max 15 min
                    {
                        // Sets the lock before any work, so overlapping calls skip this job.
                        GeneralProperties.gbSetGeneralProperty(oClientInfo, "ProductDocumentImportRunning", DateTime.Now.Ticks);
                        string sProvessKey = DataMethods.gsGetDBValue(oClientInfo, "PrefValue", "tsUserPreferences",
                            "UserName= '*' AND Preference like 'ProductDocumentImportPlan_%'",
                                            "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        FileImportSettings settings = FileImportTools.GetFileImportSettings(sProvessKey);
                        // Import-Log
                        Int32 ImportlogMainID = settings.ImportLogMainID;
                        // The first chunk creates the main import log entry and writes the
                        // settings back to the preference. Later chunks then reuse the same
                        // ImportLogMainID.
                        if (ImportlogMainID == 0)
                        {
                            settings.ImportLogMainID = FileImportTools.glAddDocumentImportMainLog(oClientInfo, settings);
                            User.gbSetUserPreference(oClientInfo, sPref, settings.ToString(), false, false, "*");
                        }

                        FastRecordset Files = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 200 FileFullName,EntryID",
                            "tdProductDocumentImportPlan", "", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // No files are left to import, so the plan preference is removed.
                        if (Files.EOF)
                        {
                            DataMethods2.glDBDelete(oClientInfo, "tsUserPreferences", "UserName= '*' AND Preference like 'ProductDocumentImportPlan_%'");
                            return;
                        }

                      // When both settings are set, the first sOldDir.Length characters of each
                      // path in the recordset are replaced by sNewDir. For example, "C:\old\" and
                      // "D:\new\" turn "C:\old\x.pdf" into "D:\new\x.pdf". Only the prefix length
                      // is used; its text is not compared.
                      var sOldDir = Settings.gsGetSetting(oClientInfo, "BulkDocImport_OldDir", "");
                      var sNewDir = Settings.gsGetSetting(oClientInfo, "BulkDocImport_NewDir", "");
                      if (!System.String.IsNullOrWhiteSpace(sOldDir) && !System.String.IsNullOrWhiteSpace(sNewDir))
                      {
                         while (!Files.EOF)
                         {

                           Files[0].Value = sNewDir + Files[0].sValue.Substring(sOldDir.Length);
                           Files.MoveNext();
                         }

                         // Rewinds so the import sees every row, including the rewritten paths.
                         Files.MoveFirst();
                      }
                      FileImportTools.goProcessFileBulkImport(oClientInfo, settings, Files);
                        // The import has moved through the recordset, so it is rewound again to
                        // collect the EntryIDs.
                        Files.MoveFirst();
                        FastString oPlanIds = new FastString();
                        while (!Files.EOF)
                        {
                            oPlanIds.bAppend(Files[1].sValue + ",");
                            Files.MoveNext();
                        }
                        // Deletes this chunk's plan rows. For example, "12,13,14," is trimmed to
                        // "12,13,14" for the IN list.
                        DataMethods2.glDBDelete(oClientInfo, "tdProductDocumentImportPlan", "EntryID IN (" + oPlanIds.sString.TrimEnd(',') + ")");

                        // An empty plan table means the import is finished: the preference is
                        // removed and the completion task is created.
                        if (!DataMethods.gbDBExists(oClientInfo, "1", "tdProductDocumentImportPlan",
                            "", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            DataMethods2.glDBDelete(oClientInfo, "tsUserPreferences", "UserName= '*' AND Preference like 'ProductDocumentImportPlan_%'");
                            FileImportTools.mCreateProcessReadyTask(oClientInfo, settings);
                        }

                        // Releases the lock, so the next call can start the next chunk right away.
                        GeneralProperties.gbClearGeneralProperty(oClientInfo, "ProductDocumentImportRunning");

                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds each sitemap flagged UseTimerservice=-1 once its change frequency says it is
        /// due, based on LastMod.
        /// </summary>
        private void mAutomaticSiteMap(ClientInfo oClientInfo)
        {
            Recordset sitemaps = DataMethods.grsGetDBRecordset(oClientInfo, "SM.PortalID, SM.LastMod, SM.ChangeFreq, SM.MainID", "tdWPPortals P INNER JOIN tdWPPortalSiteMaps SM ON SM.PortalID=P.PortalID",
                "SM.UseTimerservice = -1", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string sLastMod;
            DateTime dtLastModified = DateTime.MinValue;
            while (!sitemaps.EOF)
            {
                sLastMod = sitemaps[1].sValue;
                string sChangeFreq = sitemaps[2].sValue;
                if (string.IsNullOrWhiteSpace(sChangeFreq))
                    sChangeFreq = "weekly";

                // A LastMod that is not a valid date on the first row leaves MinValue, which is
                // always due.
                if (DataTypeFunctions.gbDate(sLastMod))
                    dtLastModified = DataTypeFunctions.gdtCDate(sLastMod);

                // The next due time is LastMod plus the interval; for example, LastMod 1 March
                // with daily is due from 2 March. An empty frequency counts as weekly. A value not
                // listed adds nothing, so the sitemap is due as soon as LastMod has passed.
                // "never" skips the sitemap.
                switch (sChangeFreq)
                {
                    case "hourly":
                        dtLastModified = dtLastModified.AddHours(1);
                        break;
                    case "daily":
                        dtLastModified = dtLastModified.AddDays(1);
                        break;
                    case "weekly":
                        dtLastModified = dtLastModified.AddDays(7);
                        break;
                    case "monthly":
                        dtLastModified = dtLastModified.AddMonths(1);
                        break;
                    case "yearly":
                        dtLastModified = dtLastModified.AddYears(1);
                        break;
                    case "never":
                        sitemaps.MoveNext();
                        continue;
                }

                // Not yet due, so this sitemap is left alone until a later call.
                if (dtLastModified > DateTime.Now)
                {
                    sitemaps.MoveNext();
                    continue;
                }
                // Update auf jetzt setzen
                DataMethods2.glDBUpdate(oClientInfo, "tdWPPortalSiteMaps", "lastmod=" + DateTime.Now.gs2Sql(true), "MainID=" + sitemaps[3].lValue.ToString());
                string sConnection = null;
                // Builds the complete sitemap for the portal. The connection string returned is
                // not read.
                GeneralTools.gbBuildFullSitemap(oClientInfo, sitemaps[0].lValue, out sConnection);
                sitemaps.MoveNext();
            }

        }

        /// <summary>
        /// Passes the configured delay in days and 200 to GeneralTools.gbAnonymizeLogIPs, at most
        /// once every 10 minutes. The next allowed time is kept in WebPortalIPAnonymizationtNext.
        /// </summary>
        private void mAnonymizieIPs(ClientInfo oClientInfo)
        {
            int lMaxDelayDays = GeneralProperties.glGetGeneralProperty(oClientInfo, "WebportalIPAnonymizationDelay");
            if (lMaxDelayDays == 0)
                // IP Anonimisierung nicht nötig wenn 0
                return;
            // Nextdelay
            string sNext = GeneralProperties.gsGetGeneralProperty(oClientInfo, "WebPortalIPAnonymizationtNext");
            // An empty or invalid next time leaves MinValue, so the job runs now.
            DateTime dtNext = DateTime.MinValue;
            if (!string.IsNullOrEmpty(sNext) && DataTypeFunctions.gbDate(sNext))
                dtNext = DataTypeFunctions.gdtCDate(sNext);
            if (dtNext > DateTime.Now)
                return;
            GeneralTools.gbAnonymizeLogIPs(oClientInfo, lMaxDelayDays, 200);

            // Schedules the next run 10 minutes ahead. It is stored as the short date and short
            // time strings of the current culture and read back with gdtCDate.
            dtNext = DateTime.Now.AddMinutes(10);

            GeneralProperties.gbSetGeneralProperty(oClientInfo, "WebPortalIPAnonymizationtNext", dtNext.ToShortDateString() + " " + dtNext.ToShortTimeString());
        }

        /// <summary>
        /// For each portal flagged with CompressCSS=-1, compresses CSS only while the per-portal
        /// property PortalHasCompressedCSS_&lt;PortalID&gt; is 0. For example, portal 3 checks
        /// PortalHasCompressedCSS_3.
        /// </summary>
        private void mCompressCSSFiles(ClientInfo oClientInfo)
        {
            FastRecordset fastRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, "PortalID", "tdWPPortals", "CompressCSS=-1", "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while(!fastRecordset.EOF)
            {
                if (GeneralProperties.glGetGeneralProperty(oClientInfo, "PortalHasCompressedCSS_" + fastRecordset.Fields[0].lValue.ToString()) == 0)
                    StyleSheets.gbCompressCSSFiles(oClientInfo, fastRecordset.Fields[0].lValue);
                
                fastRecordset.MoveNext();
            }
        }

        /// <summary>
        /// Converts stored CMS user passwords whose value starts with '&lt;wfxml' to hashes, 50
        /// accounts per run. It repeats every 10 minutes while such rows are found and waits 2 days
        /// after a run that finds none.
        /// </summary>
        private void mConvertPassword(ClientInfo oClientInfo)
        {
            string sNextDelay = GeneralProperties.gsGetGeneralProperty(oClientInfo, "WebPortalPwdConvertNext");
            DateTime dNextDelay = DateTime.MinValue;
            bool bPwdDelayExpand = false;
            if (sNextDelay.bIsNotNullOrEmpty())
            {
                // A stored value that cannot be read as a date is ignored, leaving MinValue, so
                // the conversion runs now.
                try
                {
                    dNextDelay = sNextDelay.gdtCDate();
                }
                catch
                {
                }
            }
            // Skips the work while the stored next time still lies in the future.
            if (DataTypeFunctions.gbDate(dNextDelay) && dNextDelay > DateTime.Now)
                bPwdDelayExpand = true;

            if (!bPwdDelayExpand)
            {
                FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 50 CMSAccount, CMSAccountType",
                    "tdCMSUsersPassword", "Password like '<wfxml%'", "", "CMSAccount", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // For example, a run at 12:00 that finds rows schedules the next check for 12:10,
                // while a run that finds none schedules it two days later.
                if (frs.EOF)
                    dNextDelay = DateTime.Now.AddDays(2);
                else
                    dNextDelay = DateTime.Now.AddMinutes(10);
                while (!frs.EOF)
                {
                    // Passes CMSAccount and CMSAccountType as integers for each account of this
                    // batch.
                    FrontendApp.WebPortal.Base.LogInFunctions.gbConvertPwdToHash(oClientInfo, frs.Fields[0].lValue, frs.Fields[1].lValue);
                    frs.MoveNext();
                }
                // Saves the next time as short date and short time strings, which are parsed back
                // on the next call.
                GeneralProperties.gbSetGeneralProperty(oClientInfo, "WebPortalPwdConvertNext", dNextDelay.ToShortDateString() + " " + dNextDelay.ToShortTimeString());
            }
        }

        /// <summary>
        /// Handles open product notifications, up to 20 per call, starting with the oldest
        /// LastCheckDate. Through the TestEMail join, an element with a non-empty TestEMail only
        /// sees notifications addressed to that exact e-mail.
        /// </summary>
        private void mSendProductNotifications(ClientInfo oClientInfo)
        {
            var frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "TOP 20 pn.NotificationID, pn.ProductID, pn.VariantID, pn.EMail, pn.ElementID, " +
                "pn.LanguageID, p2.PortalID, p2.PortalName, pn.AddressID, pn.ContactID, pn.CustomerID, pn.LoggedIn, p2.DefaultLanguage",
                "tdWPProductNotifications pn " +
                "INNER JOIN tdWPElements e ON e.ElementID=pn.ElementID " +
                "INNER JOIN tdWPPages p ON p.PageID=e.PageID " +
                "INNER JOIN tdWPPortals p2 ON p2.PortalID=p.PortalID " +
                "LEFT JOIN tdWPElementProperties ep ON ep.ElementID=e.ElementID AND ep.PropertyName='TestEMail'",
                "pn.IsCompleted=0 AND (pn.EMail=ep.PropertyValue OR ISNULL(ep.PropertyValue,'')='')", "",
                "pn.LastCheckDate", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (frs.EOF)
                return;

            // Hold element props, needed in multiple notifications
            System.Collections.Generic.Dictionary<int, DynamicObject> channelProps = new System.Collections.Generic.Dictionary<int, DynamicObject>();

            // A single PortalInfo is reused and rebuilt only when the portal differs from that of
            // the previous row. Rows are ordered by LastCheckDate, not by portal, so portals can
            // alternate.
            PortalInfo port = new PortalInfo();
            while (!frs.EOF)
            {
                int lProductID = frs.Fields[1].lValue;
                int lVariantID = frs.Fields[2].lValue;
                int lNotificationElementID = frs.Fields[4].lValue;
                // Every handled row gets at least a new LastCheckDate, which moves it to the back
                // of the queue.
                string sComplete = "LastCheckDate=GETDATE()";

                // The product is not an active webshop product, so the notification is closed
                // without a mail.
                if (!DataMethods.gbDBExists(oClientInfo, "p.ProductID", "tdProducts p INNER JOIN tdWebshopProducts wsp ON wsp.ProductID=p.ProductID",
                    "p.ProductID=" + lProductID + " AND p.InActive=0", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sComplete += ", IsCompleted=-1";

                    DataMethods2.glDBUpdate(oClientInfo, "tdWPProductNotifications", sComplete,
                        "NotificationID=" + frs.Fields[0].lValue);

                    frs.MoveNext();
                    continue;
                }

                // Initialize port object when portal of next notification differ from current portalinfo
                if (port.lPortalID != frs.Fields[6].lValue)
                {
                    port.oClientInfo = oClientInfo;
                    port.lPortalID = frs.Fields[6].lValue;
                    port.sPortalName = frs.Fields[7].sValue;
                    port.bInitDefaultValues();

                    // An empty default language on the portal falls back to D.
                    port.sDefaultTextLanguage = frs.Fields[12].sValue;
                    if (string.IsNullOrEmpty(port.sDefaultTextLanguage))
                        port.sDefaultTextLanguage = "D";
                }

                // Language and login come from each notification, so conditions and mails are
                // evaluated as that subscriber.
                port.sLanguage = frs.Fields[5].sValue;
                port.oLogInInfo.bLoggedIn = frs.Fields[11].bValue;
                port.oLogInInfo.lAddressID = frs.Fields[8].lValue;
                port.oLogInInfo.lContactID = frs.Fields[9].lValue;
                port.oLogInInfo.lCustomerID = frs.Fields[10].lValue;
               
                DynamicObject oElementProps;
                // On a cache miss, all properties of the element are read into a DynamicObject and
                // stored by ElementID.
                if (!channelProps.TryGetValue(lNotificationElementID, out oElementProps))
                {
                    oElementProps = new DynamicObject();
                    var elFrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "PropertyName,PropertyValue", "tdWPElementProperties", "ElementID=" + lNotificationElementID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while(!elFrs.EOF)
                    {
                        oElementProps.set_Prop(elFrs.Fields[0].sValue, elFrs.Fields[1].sValue);
                        elFrs.MoveNext();
                    }
                    channelProps.Add(lNotificationElementID, oElementProps);
                }

                // An element without properties sends nothing; only LastCheckDate is updated.
                if (oElementProps != null && oElementProps.lPropertyCount != 0)
                {
                    // Split and check multi filter
                    bool bCheckResult = false;
                    // ConditionsMultiFilter lists condition IDs separated by semicolons, checked
                    // with ProductID and VariantID set as portal parameters. With OrComparison the
                    // loop stops at the first true, otherwise at the first false. For example,
                    // "5;9" without OrComparison ends false as soon as condition 5 fails.
                    string[] tempArray = oElementProps.get_sProp("ConditionsMultiFilter", "").Split(';');
                    foreach (var sCond in tempArray)
                    {
                        Toolfunctions.gbSetWebPortalParam(port, "ProductID", lProductID);
                        Toolfunctions.gbSetWebPortalParam(port, "VariantID", lVariantID);
                        bCheckResult = Toolfunctions.gbCheckShowCondition(port, sCond.glCInt(), lNotificationElementID);

                        if (oElementProps.get_bProp("OrComparison", false))
                        {
                            if (bCheckResult)
                                break;
                        }
                        else
                        {
                            if (!bCheckResult)
                                break;
                        }
                    }
                    // Check reverse result
                    if (oElementProps.get_bProp("Reverse", false))
                        bCheckResult = !bCheckResult;

                    if (bCheckResult)
                    {
                        // The subscriber mail uses NotificationMailTemplateID. Only when it
                        // succeeds is the notification completed and NotificationDate set;
                        // otherwise it stays open for a later call.
                        if (ProductNotificationTools.gbSendProductNotificationMail(port, oElementProps, lNotificationElementID, lProductID, lVariantID,
                            oElementProps.get_lProp("NotificationMailTemplateID", 0), frs.Fields[3].sValue, frs.Fields[3].sValue, frs.Fields[5].sValue))
                        {
                            sComplete += ", IsCompleted=-1";
                            sComplete += ", NotificationDate=GETDATE()";
                        }

                        // The info mail to InfoEMailTo and the task are created whenever the
                        // conditions pass; the info mail's result is not checked.
                        ProductNotificationTools.gbSendProductNotificationMail(port, oElementProps, lNotificationElementID, lProductID, lVariantID,
                            oElementProps.get_lProp("NotificationInfoMailTemplateID", 0), oElementProps.get_sProp("InfoEMailTo", ""), 
                            frs.Fields[3].sValue, frs.Fields[5].sValue);

                        ProductNotificationTools.gbCreateProductNotificationTask(port, oElementProps, lNotificationElementID, lProductID, lVariantID, frs.Fields[3].sValue, oElementProps.get_sProp("TaskDescNotification", ""));
                    }
                }

                // Writes LastCheckDate and any completion flags gathered above for this
                // notification.
                DataMethods2.glDBUpdate(oClientInfo, "tdWPProductNotifications", sComplete,
                    "NotificationID=" + frs.Fields[0].lValue);

                frs.MoveNext();
            }
        }

        /// <summary>
        /// No work is done after the event.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        /// <summary>
        /// Info events are ignored.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {

        }

    }
}
