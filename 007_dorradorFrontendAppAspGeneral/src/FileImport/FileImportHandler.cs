/*
 * Handles one file of a bulk import of product documents. It checks the file's extension, finds
 * products in tdProducts whose templated fields match the file name, copies the file into the
 * Products document folder, creates a document referenced to each product, and writes log rows.
 * BulkFileImportHandler must be set before any other member is used, because every setting is read
 * through it. gbImportFile works only on the products found by gbMapFileToProducts. A file-level
 * failure is kept in ErrorReason, while each MappedProducts entry carries its own error and new
 * document ID, which gLogFileImportResult writes out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.FileObjects;
using File = System.IO.File;

namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    /// <summary>One file of a bulk import: extension check, mapping to products (tdProducts), document creation and log.</summary>
    public class FileImportHandler
    {
        /// <summary>
        /// The TypeID used together with the product ID as ReferenceID in every
        /// tdDocumentReferences query and in each new reference.
        /// </summary>
        private const int mlProductRefType = 2;
        public string FileFullName { get; private set; }
        public BulkFileImportHandler BulkFileImportHandler { get; set; }
        public FileImportErrorReason ErrorReason { get; set; }
        public bool Error => ErrorReason != FileImportErrorReason.None;
        /// <summary>
        /// Keyed by ProductID, so a product appears only once even if the query returns it more
        /// than once.
        /// </summary>
        public Dictionary<int, MappedProductInfo> MappedProducts { get; } = new Dictionary<int, MappedProductInfo>();

        public FileImportHandler(string sFileFullName) { FileFullName = FileSystem.gsPath(sFileFullName); }

        /// <summary>
        /// Throws NullReferenceException if BulkFileImportHandler has not been set.
        /// </summary>
        private FileImportSettings moSettings => BulkFileImportHandler.oFileImportSettings;

        /// <summary>Only extensions listed in ExtensionFilter (jpg;png) pass; an empty filter passes all.</summary>
        public bool gbCheckExtensionAllowed()
        {
            string sFilter = moSettings.ExtensionFilter ?? "";
            // The extension without its dot, e.g. png for C:\in\shoe.png.
            string sExt = Path.GetExtension(FileFullName).TrimStart('.');
            // Each filter entry is trimmed and stripped of leading * and . characters, so "*.JPG;
            // png" accepts shoe.jpg and shoe.PNG regardless of case.
            if (sFilter.Trim() == "" || sFilter.Split(';').Any(s => s.Trim().TrimStart('*', '.').Equals(sExt, StringComparison.OrdinalIgnoreCase))) return true;
            ErrorReason = FileImportErrorReason.ExtensionNotAllowed;
            return false;
        }

        /// <summary>Products whose fields, put into the mapping template, match the file name (LIKE).</summary>
        public bool gbMapFileToProducts(ClientInfo oClientInfo, List<FieldTemplatePlaceholder> oPlaceholders)
        {
            // An empty template selects a literal '', so the result always has four columns at
            // fixed positions.
            string sAlt = string.IsNullOrEmpty(moSettings.AltTextTemplate) ? "''" : moSettings.CovnertAltTextTemplateToSQLFields(oPlaceholders);
            string sName = string.IsNullOrEmpty(moSettings.NewFileNameTemplate) ? "''" : moSettings.CovnertFileNameTemplateToSQLFields(oPlaceholders);
            // Only the bare file name is matched, passed as a parameter against the LIKE pattern
            // built from the placeholders; rows come back ordered by ProductID.
            FastRecordset frs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "ProductID, ProductNumber, " + sAlt + ", " + sName, "tdProducts",
                "@FileName LIKE " + moSettings.ConvertMappingTemplateToSQLClause(oPlaceholders), new QueryParams("FileName", Path.GetFileName(FileFullName)), "", "ProductID");
            while (!frs.EOF)
            {
                MappedProducts[frs.Fields[0].lValue] = new MappedProductInfo { ProductID = frs.Fields[0].lValue, ProductNumber = frs.Fields[1].sValue, AltText = frs.Fields[2].sValue, NewFileName = frs.Fields[3].sValue };
                frs.MoveNext();
            }
            // No match marks the whole file as failed, which also makes gLogFileImportResult write
            // a single row for the file.
            if (MappedProducts.Count == 0) ErrorReason = FileImportErrorReason.MappingFailed;
            return MappedProducts.Count > 0;
        }

        /// <summary>Copies the file to Products\ under its new name and makes a document per mapped product.</summary>
        public bool gbImportFile(ClientInfo oClientInfo, List<FieldTemplatePlaceholder> oPlaceholders)
        {
            bool bOK = true;
            foreach (MappedProductInfo oInfo in MappedProducts.Values)
            {
                // The new name plus the original extension, e.g. P100_1 with shoe.JPG gives
                // P100_1.JPG; an empty or blank name keeps shoe.JPG.
                string sFile = string.IsNullOrWhiteSpace(oInfo.NewFileName) ? Path.GetFileName(FileFullName) : oInfo.NewFileName + Path.GetExtension(FileFullName);
                // The relative path stored with the document; sTarget is its absolute form.
                string sRelPath = "Products\\" + sFile;
                string sTarget = FileSystem.gsPath(FileImportTools.gsGetDocumentFilePath(oClientInfo, sRelPath));
                QueryParams oParams = new QueryParams("ID", oInfo.ProductID).AddParamInt("Type", mlProductRefType).AddParamString("Path", sRelPath);
                // By default, only a document of this product with the same path counts as
                // existing.
                string sExisting = "R.ReferenceID=@ID AND R.TypeID=@Type AND D.DocumentPath=@Path";
                // DeleteAllAndAdd counts every document of the product, limited to the target
                // group when one is set.
                if (moSettings.ActionType == ImportActionTypes.DeleteAllAndAdd)
                    sExisting = "R.ReferenceID=@ID AND R.TypeID=@Type" + (string.IsNullOrEmpty(moSettings.TargetDocumentGroup) ? "" : " AND D.DocumentGroup=@Group");
                oParams.AddParamString("Group", moSettings.TargetDocumentGroup);
                FastRecordset frs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "D.DocumentID", "tdDocuments D INNER JOIN tdDocumentReferences R ON R.DocumentID=D.DocumentID", sExisting, oParams);
                List<int> oExisting = new List<int>();
                while (!frs.EOF) { oExisting.Add(frs.Fields[0].lValue); frs.MoveNext(); }
                // SkipExisting stops on any match and ReplaceExisting refuses more than one match.
                // Every other case deletes all matches, stopping at the first delete that fails.
                if (oExisting.Count > 0 && moSettings.ActionType == ImportActionTypes.SkipExisting)
                    oInfo.ErrorReason = MappedProductErrorReason.ExistingDocumentSkipped;
                else if (oExisting.Count > 1 && moSettings.ActionType == ImportActionTypes.ReplaceExisting)
                    oInfo.ErrorReason = MappedProductErrorReason.NoUniqueExistingDocumentFound;
                else if (oExisting.Any(l => !DocDocumentsT.gbDeleteDocument(oClientInfo, l, oInfo.ProductID, mlProductRefType, true)))
                    oInfo.ErrorReason = MappedProductErrorReason.DeleteExistingDocumentFailed;
                // A failure skips only this product; the remaining products are still processed,
                // and the method returns false.
                if (oInfo.ErrorReason != MappedProductErrorReason.None) { bOK = false; continue; }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                    // The copy is skipped when the source already is the target, which File.Copy
                    // would reject; otherwise an existing target file is overwritten.
                    if (!string.Equals(Path.GetFullPath(sTarget), Path.GetFullPath(FileFullName), StringComparison.OrdinalIgnoreCase)) File.Copy(FileFullName, sTarget, true);
                }
                catch (Exception) { oInfo.ErrorReason = MappedProductErrorReason.CopyFileFailed; bOK = false; continue; }
                int lDocType = 0;
                // The alt text falls back to the file name when the template produced none.
                oInfo.NewDocumentID = DocDocumentsT.glAddDocument(oClientInfo, sRelPath, sFile, string.IsNullOrEmpty(oInfo.AltText) ? sFile : oInfo.AltText, "", ref lDocType,
                    mlProductRefType, oInfo.ProductID, false, 0, false, moSettings.TargetDocumentGroup, 1, 0);
                // A document ID of 0 counts as failure; the copied file is left in place.
                if (oInfo.NewDocumentID == 0) { oInfo.ErrorReason = MappedProductErrorReason.CreateDocumentFailed; bOK = false; continue; }
                // Webshop settings are applied only to documents that were created.
                if (moSettings.CreateWebshopDocumentReference) mSetWebshopReference(oClientInfo, oInfo);
            }
            return bOK;
        }

        /// <summary>Webshop picture settings of the new product reference: language and main picture.</summary>
        private void mSetWebshopReference(ClientInfo oClientInfo, MappedProductInfo oInfo)
        {
            QueryParams oParams = new QueryParams("Doc", oInfo.NewDocumentID).AddParamInt("ID", oInfo.ProductID).AddParamInt("Type", mlProductRefType);
            // The new picture becomes the main one when the setting is Always, or when it is
            // IfNoMainPicture and no reference of the product has IsMainPicture -1.
            bool bMain = moSettings.SetMainPicture == SetMainPictureOptions.Always || (moSettings.SetMainPicture == SetMainPictureOptions.IfNoMainPicture &&
                !DataMethods.gbDBExistsPQ(oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=@ID AND TypeID=@Type AND IsMainPicture=-1", oParams));
            // Clears the flag on all of the product's references first, so the new one ends up as
            // the only main picture.
            if (bMain) DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdDocumentReferences SET IsMainPicture=0 WHERE ReferenceID=@ID AND TypeID=@Type", oParams);
            // ShowLanguage is D for DefaultLanguage, and NULL otherwise.
            oParams.AddParamInt("Main", bMain ? -1 : 0).AddParamString("Lang", moSettings.WebshopDocumentDetails == WebshopDocumentPictureDetails.DefaultLanguage ? "D" : null);
            // Updates only the reference that links the new document to this product.
            DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdDocumentReferences SET IsMainPicture=@Main, ShowLanguage=@Lang WHERE DocumentID=@Doc AND ReferenceID=@ID AND TypeID=@Type", oParams);
        }

        /// <summary>One log row (tdProductDocumentImportPos) per mapped product, or one for the file when it failed before.</summary>
        public void gLogFileImportResult(ClientInfo oClientInfo, int lImportMainID)
        {
            // A file-level error, or no mapping at all, logs one row with empty product info
            // instead of one row per product.
            IEnumerable<MappedProductInfo> oRows = MappedProducts.Count == 0 || Error ? new[] { new MappedProductInfo() } : (IEnumerable<MappedProductInfo>)MappedProducts.Values;
            foreach (MappedProductInfo oInfo in oRows)
            {
                // A file error replaces the per-product reasons in the log text.
                string sError = Error ? ErrorReason.ToUserFriendlyString(oClientInfo) : oInfo.ErrorReason.ToUserFriendlyString(oClientInfo);
                // Each row draws a new PosID from the tdProductDocumentImportPos counter.
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdProductDocumentImportPos (PosID, ImportID, FileFullName, ProductID, ProductNumber, NewDocumentID, ErrorText) VALUES (@Pos,@Imp,@File,@Prod,@Nr,@Doc,@Err)",
                    new QueryParams("Pos", RecordID.glGetNextRecordID(oClientInfo, "tdProductDocumentImportPos")).AddParamInt("Imp", lImportMainID).AddParamString("File", FileFullName)
                    .AddParamInt("Prod", oInfo.ProductID).AddParamString("Nr", oInfo.ProductNumber).AddParamInt("Doc", oInfo.NewDocumentID).AddParamString("Err", sError));
            }
        }
    }
}
