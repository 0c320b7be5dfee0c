/*
 * Makes a resized copy of an existing public image document for one named image size and registers
 * it as a new document, linked to the original in tdWebShopProductImages. bConvert runs the steps
 * in order: check the document record, locate the source file, handle an existing copy of that
 * size per the action type, load the image, apply its EXIF orientation, resize, save under
 * Products\ImageSizes\<size name> with a free file name, and record the new document. A failing
 * step calls mbSetError, which disposes loaded images, sets bError and sErrorText, and returns
 * false.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace dorrador.FrontendApp.AspGeneral.ImageDocuments
{
    public class ImageConverter
    {
        /// <summary>
        /// Kept as fields rather than locals so mbSetError can dispose whatever was loaded when a
        /// later step fails.
        /// </summary>
        Bitmap oBitmamp;
        Image oSourceImage;

        #region Properties
        public int lDocumentID { get; private set; }
        public int lExistingDocumentID { get; internal set; }
        public int lNewDocumentID { get; internal set; }
        public bool bError { get; internal set; }
        public string sErrorText { get; internal set; }
        /// <summary>
        /// The stored German message is translated for the client on every read.
        /// </summary>
        public string sTranslatedErrorText
        {
            get
            {
                return Dictionary.gsTranslate(oClientInfo, sErrorText);
            }
        }
        public ImageConverterActionType oImageConverterActionType { get; internal set; }
        public ClientInfo oClientInfo { get; internal set; }
        public ImageSize oNewImageSize { get; internal set; }
        #endregion

        public ImageConverter(ClientInfo oClientInfo, int lDocumentID, ImageSize oNewImageSize, ImageConverterActionType oImageConverterActionType)
        {
            this.oClientInfo = oClientInfo;
            this.lDocumentID = lDocumentID;
            this.oNewImageSize = oNewImageSize;
            this.oImageConverterActionType = oImageConverterActionType;
        }

        public bool bConvert()
        {
            if (!mbCheckDocument())
                return false;

            FileInfo oFileInfoSourceFile = moGetSourceImageFileInfo();
            if (!oFileInfoSourceFile.Exists)
                return mbSetError("Das Dokument existiert nicht.");


            // prüfen, ob das Image bereits in dieser Größe vorhanden ist
            lExistingDocumentID = DataMethods.glGetDBValue(oClientInfo, "ImageDocumentID", "tdWebShopProductImages", "MainDocumentID=" + lDocumentID + " AND ImageSizeName=" + oNewImageSize.sName.gs2Sql()); 
            // A value above zero means a copy in this size is already recorded.
            if(lExistingDocumentID > 0)
            {
                // Override deletes the old document before continuing. Action types other than
                // Override and Skip fall through and keep it. In every case, the old reference row
                // is replaced in bAddNewImageDocument.
                switch(oImageConverterActionType)
                {
                    case ImageConverterActionType.Override:
                        DocDocumentsT.gbDeleteDocument(oClientInfo, lExistingDocumentID);
                        break;
                    case ImageConverterActionType.Skip:
                        return mbSetError("Dieses Bild-Dokument existiert bereits in dieser Bildgröße.");
                }
            }


            string sSubDir;
            // The target directory is created here, before the source image is loaded, so it
            // exists even if loading fails.
            string sTargetDirectory = msGetTargetDirectory(out sSubDir);
            
            try
            {
                oSourceImage = Image.FromFile(oFileInfoSourceFile.FullName, true);
            }
            catch (System.Exception)
            {
                return mbSetError("Das Bild-Dokument konnte nicht geladen werden.");
            }
            
            // evtl. Exif rotieren
            mExifRotate(oSourceImage);

            try
            {
                oBitmamp = new Bitmap(oSourceImage, oGetNewSize());
            }
            catch (System.Exception)
            {
                return mbSetError("Das Bild-Dokument konnte nicht in einer andere Größe umgerechnet werden.");
            }

            FileInfo oFileInfoNewFile = msGetFileInfoNewDocument(sTargetDirectory, oFileInfoSourceFile);
            // Save is outside the try blocks, so its exceptions reach the caller instead of
            // setting bError.
            oBitmamp.Save(oFileInfoNewFile.FullName);
            oSourceImage.Dispose();
            oBitmamp.Dispose();
            return bAddNewImageDocument(oFileInfoNewFile, sSubDir);
        }

        private void mExifRotate(Image img)
        {
            // 0x0112 is the EXIF Orientation tag; values 1 to 8 describe how the stored pixels
            // must be turned to appear upright.
            var orientationKey = 0x0112;
            if (!img.PropertyIdList.Contains(orientationKey))
                return;
            PropertyItem item = img.GetPropertyItem(orientationKey);
            int orientation = System.BitConverter.ToUInt16(item.Value, 0);
            RotateFlipType flipType = RotateFlipType.RotateNoneFlipNone;
            if (orientation == 3 || orientation == 4)
                flipType = RotateFlipType.Rotate180FlipNone;
            else if (orientation == 5 || orientation == 6)
                flipType = RotateFlipType.Rotate90FlipNone;
            else if (orientation == 7 || orientation == 8)
                flipType = RotateFlipType.Rotate270FlipNone;

            // The FlipX bit combines with the rotation chosen above into the matching
            // RotateFlipType member. For example, orientation 5 gives Rotate90FlipNone |
            // RotateNoneFlipX, which is Rotate90FlipX. Orientation 1 or any other value leaves
            // both the image and the tag untouched.
            if (orientation == 2 || orientation == 4 || orientation == 5 || orientation == 7)
                flipType |= RotateFlipType.RotateNoneFlipX;


            if (flipType != RotateFlipType.RotateNoneFlipNone)
            {
                img.RotateFlip(flipType);
                // Removing the tag keeps the image from carrying an orientation that its pixels
                // already reflect.
                img.RemovePropertyItem(orientationKey);
            }
        }

        private bool bAddNewImageDocument(FileInfo oFileInfoNewFile, string sSubDir)
        {
            var m_eDocumentType = DocDocumentsT.glGetDocType(oClientInfo, "", oFileInfoNewFile.Name);
            // The path is relative to the document root and uses forward slashes. For example,
            // size "Thumb" and file "a_1.jpg" give "Products/ImageSizes/Thumb/a_1.jpg".
            var sNewDocPath = sSubDir.Replace("\\", "/");
            if(!string.IsNullOrEmpty(sNewDocPath) && !sNewDocPath.EndsWith("/"))
                sNewDocPath += "/";
            sNewDocPath += oFileInfoNewFile.Name;
            lNewDocumentID = DocDocumentsT.glAddDocument(oClientInfo, sNewDocPath, oFileInfoNewFile.Name, "", ref m_eDocumentType, 0, 0, true);

            // Path and description are set again after glAddDocument; the description is cut to
            // 100 characters.
            string sUpdate = "DocumentPath=" + sNewDocPath.gs2Sql() + ", DocumentDesc=" + oFileInfoNewFile.Name.Left(100).gs2Sql();
            DataMethods2.glDBUpdate(oClientInfo, "tdDocuments", sUpdate, "DocumentID=" + lNewDocumentID.ToString());

            // ggf. vorhandene Dokument-Referenz löschen
            DataMethods2.glDBDelete(oClientInfo, "tdWebShopProductImages", "MainDocumentID=" + lDocumentID + " AND ImageSizeName=" + oNewImageSize.sName.gs2Sql());

            // Doc-Referenz speichern
            string sSQL = "INSERT INTO tdWebShopProductImages (MainDocumentID, ImageDocumentID, ImageSizeName, CreatedByWizzard) VALUES (" + lDocumentID + "," + lNewDocumentID + "," + oNewImageSize.sName.gs2Sql() + ",-1)";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            return true;
        }

        private Size oGetNewSize()
        {
            int lWidth = oNewImageSize.lWidthInPx;
            int lHeight = oNewImageSize.lHeightInPx;

            // bNoEnlarge only applies when both requested sides are at least the source's. With
            // both requested sides zero, the original size is kept.
            if ((lWidth == 0 && lHeight == 0) 
                || (oNewImageSize.bNoEnlarge && lHeight >= oSourceImage.Height && lWidth >= oSourceImage.Width))
            {
                lWidth = oSourceImage.Width;
                lHeight = oSourceImage.Height;
            }
            // eine der beiden Größen ist 0 --> proportional skalieren
            else if(lWidth == 0 || lHeight == 0)
            {
                // Scales proportionally from the given side. For example, a 2000x1000 source with
                // width 0 and height 500 gives 100/1000*500/100*2000 = 1000, so 1000x500.
                if (lWidth == 0)
                    lWidth = (100 / (decimal)oSourceImage.Height * lHeight / 100 * oSourceImage.Width).glCInt();
                else 
                    lHeight = (100 / (decimal)oSourceImage.Width * lWidth / 100 * oSourceImage.Height).glCInt();
            }
            else
            {
                // Höhe bzw. Breite muss angepasst werden - je nachdem, welche Seite die Größere ist
                if(oNewImageSize.bKeepResolution)
                {
                    // The source's longer side keeps its requested length and the other side
                    // follows the aspect ratio. For example, an 800x1200 source into 400x400 keeps
                    // height 400 and computes width 100/1200*400/100*800 ≈ 266.7 before glCInt.
                    // Without bKeepResolution, both requested sides are used as given.
                    if (oSourceImage.Height > oSourceImage.Width)
                        lWidth = (100 / (decimal)oSourceImage.Height * lHeight / 100 * oSourceImage.Width).glCInt();
                    else
                        lHeight = (100 / (decimal)oSourceImage.Width * lWidth / 100 * oSourceImage.Height).glCInt();
                }
            }

            return new Size(lWidth, lHeight);
        }

        private FileInfo msGetFileInfoNewDocument(string sTargetDirectory, FileInfo oFileInfoSourceImage)
        {
            var sNewFilename = sTargetDirectory + "\\" + oFileInfoSourceImage.Name;
            var oFileInfoNewFile = new FileInfo(sNewFilename);

            // Datei existiert bereits, neuen Dateinamen wählen
            int lIndex = 0;
            // Appends _1, _2 and so on before the extension until the name is free, for example
            // "a.jpg" then "a_1.jpg".
            while (oFileInfoNewFile.Exists)
            {
                lIndex++;
                sNewFilename = sTargetDirectory + "\\" + oFileInfoSourceImage.Name.Substring(0, oFileInfoSourceImage.Name.LastIndexOf(".")) + "_" + lIndex + oFileInfoSourceImage.Extension;
                oFileInfoNewFile = new FileInfo(sNewFilename);
            }

            return oFileInfoNewFile;
        }

        private FileInfo moGetSourceImageFileInfo()
        {
            // The stored document path is relative to the client's document folder; forward
            // slashes are turned into backslashes below.
            string sSourceFilename = oClientInfo.sDocPath + "\\" + DocDocumentsT.gsGetDocumentPath(oClientInfo, lDocumentID);
            sSourceFilename = sSourceFilename.Replace("/", "\\");
            var oFileInfo = new FileInfo(sSourceFilename);
            return oFileInfo;
        }

        private string msGetTargetDirectory(out string sSubDir)
        {
            // sSubDir is returned as a relative path for the document record. The directory itself
            // is created if missing and returned as a full path.
            sSubDir = "Products\\ImageSizes\\" + this.oNewImageSize.sName;
            string sTargetDirectory = FileImport.FileImportTools.gsGetDocumentFilePath(this.oClientInfo, sSubDir);
            var oDirInfo = new DirectoryInfo(sTargetDirectory);
            if (!oDirInfo.Exists)
                oDirInfo.Create();
            return oDirInfo.FullName;
        }

        private bool mbSetError(string sErrorMessage)
        {
            if(oBitmamp != null)
                oBitmamp.Dispose();
            if(oSourceImage != null)
                oSourceImage.Dispose();
            bError = true;
            sErrorText = sErrorMessage;
            // Always returns false so callers can write "return mbSetError(...)".
            return false;
        }

        private bool mbCheckDocument()
        {
            var oFields = "D.DocumentPath, D.PrivateDocID, D.DocumentDesc, T.DocumentType";
            var oTable = "tdDocuments D LEFT JOIN tsDocumentTypes T ON T.DocumentTypeID = D.DocumentType ";
            var oClause = "D.DocumentID=" + lDocumentID;
            var oFastRecordset = DataMethods.gfrsGetFastRecordset(oClientInfo, oFields, oTable, oClause);

            // Indexes follow the field list from zero: 1 is PrivateDocID and 3 is the type name
            // from tsDocumentTypes. A PrivateDocID above zero is rejected as a non-public
            // document.
            if (oFastRecordset[1].lValue > 0)
                return mbSetError("Es sind nur öffentliche Dokumente zulässig.");

            // Upper-casing makes the comparison with "IMAGE" case-insensitive.
            if (oFastRecordset[3].sValue.ToUpper() != "IMAGE")
                return mbSetError("Das Dokument ist kein Bild-Dokument.");

            return true;
        }

    }
}
