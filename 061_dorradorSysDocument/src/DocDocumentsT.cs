/*
 * Keeps document metadata in tdDocuments and links to records in tdDocumentReferences. Content is
 * a file under sDocPath/<database>/, an http(s) link stored in DocumentPath, or private binary in
 * tdDocumentBinary when PrivateDocID is above 0. Most lookups go through mrsDoc and classify a row
 * in the same order: private first, then link, else file. Adding inserts the document row, then
 * its reference. Deleting reads the row first, removes the references and the row, then the binary
 * or the file. gsGetDocumentLink builds URLs, and gsFillDocuments uses it to expand $DocMail
 * markers in text.
 */
using System;
using System.IO;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;

namespace dorrador.Sys.Document
{
    /// <summary>
    /// Documents (table tdDocuments) and their references (tdDocumentReferences). DocumentPath is relative to
    /// sDocPath\&lt;database&gt;\ (or an http(s) link); private documents keep their content in DocStorage
    /// (PrivateDocID) and only their file name in DocumentPath.
    /// </summary>
    public class DocDocumentsT
    {
        /// <summary>Electronic invoice schemas embedded into PDF documents.</summary>
        public enum wfEnumZUGFeRD
        {
            ZUGFeRD_1_0 = 1,
            ZUGFeRD_2_2_Extended = 2,
            FACTUR_X_EXTENDED = 3,
            FACTUR_X_EN16931 = 7,
            FACTUR_X_MINIMUM = 8,
            FACTUR_X_BASIC_WL = 9,
            FACTUR_X_BASIC = 10
        }

        /// <summary>
        /// Shared single-row read of the three columns that the classification and delete logic
        /// need; callers must test EOF, which marks an unknown DocumentID.
        /// </summary>
        private static Recordset mrsDoc(ClientInfo oClientInfo, int lDocumentID) =>
            DataMethods.grsGetDBRecordsetPQ(oClientInfo, "DocumentPath,PrivateDocID,SystemDoc", "tdDocuments", "DocumentID=@ID", new QueryParams("ID", lDocumentID));

        /// <summary>Adds a document (sDocPath; empty: the name sDocName of a private document) and its reference; returns the DocumentID.</summary>
        public static int glAddDocument(ClientInfo oClientInfo, string sDocPath, string sDocName, string sDocDesc, string sContentType, ref int lDocType, int lRefType, int lRefID, bool bSystemDoc, int lPrivateDocID, bool bPersonal, string sDocumentGroup, int lVersion, decimal cVersionSize)
        {
            // A caller passing 0 gets the resolved type written back through the ref parameter; it
            // is still 0 when neither the content type nor the extension is known.
            if (lDocType == 0) lDocType = glGetDocType(oClientInfo, sContentType, sDocName);
            // The ID is drawn before the insert so it can be bound as a parameter and then used
            // for the reference.
            int lID = RecordID.glGetNextRecordID(oClientInfo, "tdDocuments");
            // Empty values fall back: a private document stores sDocName as its DocumentPath, an
            // empty description becomes the name, and an empty group is written as NULL. SystemDoc
            // is stored as -1 for true, matching mbSetSystemDoc, and UserName is filled only for
            // personal documents.
            QueryParams oParams = new QueryParams("DocumentID", lID)
                .AddParamString("DocumentPath", string.IsNullOrEmpty(sDocPath) ? sDocName : sDocPath)
                .AddParamString("DocumentDesc", string.IsNullOrEmpty(sDocDesc) ? sDocName : sDocDesc)
                .AddParamInt("DocumentType", lDocType).AddParamString("DocumentTypeDesc", sContentType ?? "")
                .AddParamString("DocumentGroup", string.IsNullOrEmpty(sDocumentGroup) ? null : sDocumentGroup)
                .AddParamInt("PrivateDocID", lPrivateDocID).AddParamInt("SystemDoc", bSystemDoc ? -1 : 0)
                .AddParamString("UserName", bPersonal ? oClientInfo.oClientProperties.sCurrentUser : null)
                .AddParamInt("DocumentVersion", lVersion).AddParamCurr("VersionSize", cVersionSize)
                .AddParamDateTime("CreationDate", DateTime.Now).AddParamString("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
            // A failed insert returns 0 before any reference is written, so no reference points at
            // a missing document.
            if (DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDocuments (DocumentID,DocumentPath,DocumentDesc,DocumentType,DocumentTypeDesc,DocumentGroup,PrivateDocID,SystemDoc,UserName,DocumentVersion,VersionSize,CreationDate,CreationUser) " +
                "VALUES (@DocumentID,@DocumentPath,@DocumentDesc,@DocumentType,@DocumentTypeDesc,@DocumentGroup,@PrivateDocID,@SystemDoc,@UserName,@DocumentVersion,@VersionSize,@CreationDate,@CreationUser)", oParams) <= 0) return 0;
            // The reference is added only when both type and record are non-zero; gbAddDocumentRef
            // skips an identical existing link.
            if (lRefType != 0 && lRefID != 0) gbAddDocumentRef(oClientInfo, lID, lRefID, lRefType);
            return lID;
        }

        /// <summary>glAddDocument where sDocPath also names the file.</summary>
        public static int glAddDocument(ClientInfo oClientInfo, string sDocPath, string sDocDesc, string sContentType, ref int lDocType, int lRefType, int lRefID, bool bSystemDoc, int lPrivateDocID = 0, bool bPersonal = false, int lVersion = 1)
        {
            // The name is the last segment of the path, e.g. "inv/2.pdf" gives "2.pdf"; the group
            // is empty, so it is stored as NULL, and the version size is 0.
            return glAddDocument(oClientInfo, sDocPath, Path.GetFileName(FileSystem.gsPath(sDocPath)), sDocDesc, sContentType, ref lDocType, lRefType, lRefID, bSystemDoc, lPrivateDocID, bPersonal, "", lVersion, 0);
        }

        /// <summary>Links the document to record lRefID of reference type lTypeID (once).</summary>
        public static bool gbAddDocumentRef(ClientInfo oClientInfo, int lDocumentID, int lRefID, int lTypeID)
        {
            // One parameter set serves both the existence check and the insert.
            QueryParams oParams = new QueryParams("DocumentID", lDocumentID).AddParamInt("ReferenceID", lRefID).AddParamInt("TypeID", lTypeID);
            // An identical link already present counts as success, so repeating the call creates
            // no duplicates.
            if (DataMethods.gbDBExistsPQ(oClientInfo, "DocumentID", "tdDocumentReferences", "DocumentID=@DocumentID AND ReferenceID=@ReferenceID AND TypeID=@TypeID", oParams)) return true;
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDocumentReferences (DocumentID,ReferenceID,TypeID) VALUES (@DocumentID,@ReferenceID,@TypeID)", oParams) > 0;
        }

        /// <summary>Removes one reference; unless bOnlyDocRef a document left without references is deleted.</summary>
        public static bool gbDeleteDocumentRef(ClientInfo oClientInfo, int lDocumentID, int lRefID, int lTypeID, bool bOnlyDocRef)
        {
            // The delete's result is not checked; the method goes on whether or not the reference
            // existed.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdDocumentReferences WHERE DocumentID=@DocumentID AND ReferenceID=@ReferenceID AND TypeID=@TypeID",
                new QueryParams("DocumentID", lDocumentID).AddParamInt("ReferenceID", lRefID).AddParamInt("TypeID", lTypeID));
            // With bOnlyDocRef, or while other references remain, the document itself stays and
            // the result is true.
            if (bOnlyDocRef || DataMethods.gbDBExistsPQ(oClientInfo, "DocumentID", "tdDocumentReferences", "DocumentID=@ID", new QueryParams("ID", lDocumentID))) return true;
            // The last reference is gone: gbDeleteDocument is called without a reference, so it
            // removes the document fully and does not call back here.
            return gbDeleteDocument(oClientInfo, lDocumentID);
        }

        /// <summary>Deletes the document with its references and content (private binary or file).
        /// With lRefID, only that reference goes when bKeepReferenced and other references remain.</summary>
        public static bool gbDeleteDocument(ClientInfo oClientInfo, int lDocumentID, int lRefID = 0, int lTypeID = 0, bool bKeepReferenced = false)
        {
            // With bKeepReferenced, deletion goes through gbDeleteDocumentRef, which removes the
            // whole document only when this was its last reference; e.g. a document linked to
            // records 7 and 9, deleted for 7, keeps its link to 9.
            if (lRefID != 0 && bKeepReferenced) return gbDeleteDocumentRef(oClientInfo, lDocumentID, lRefID, lTypeID, false);
            // The row is read before anything is deleted, because PrivateDocID and DocumentPath
            // are still needed afterwards to remove the content.
            Recordset rs = mrsDoc(oClientInfo, lDocumentID);
            if (rs.EOF) return false;
            QueryParams oParams = new QueryParams("ID", lDocumentID);
            // References go before the document row; both statements share one ID parameter.
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdDocumentReferences WHERE DocumentID=@ID", oParams);
            DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdDocuments WHERE DocumentID=@ID", oParams);
            // A private document's content lives in tdDocumentBinary under its own PrivateDocID,
            // links have no stored content, and only the remaining case has a file on disk.
            if (rs["PrivateDocID"].lValue > 0)
                DataMethods2.glDBExecutePQ(oClientInfo, "DELETE FROM tdDocumentBinary WHERE PrivateDocID=@ID", new QueryParams("ID", rs["PrivateDocID"].lValue));
            else if (!mbIsLink(rs["DocumentPath"].sValue))
            {
                // Same layout as gsGetDocumentPath prefixed with sDocPath: sDocPath/<current
                // database>/DocumentPath.
                string sFile = FileSystem.gsPath(oClientInfo.sDocPath + "/" + oClientInfo.oClientProperties.get_sCurrentDatabase(true) + "/" + rs["DocumentPath"].sValue);
                // A missing file is skipped, so the metadata delete still counts as success.
                if (System.IO.File.Exists(sFile)) System.IO.File.Delete(sFile);
            }
            // True once the row was found; the results of the deletes themselves are not checked.
            return true;
        }

        /// <summary>Deletes the document only if it is a system document.</summary>
        public static bool gbDeleteSysDocument(ClientInfo oClientInfo, int lDocumentID)
        {
            Recordset rs = mrsDoc(oClientInfo, lDocumentID);
            // Short-circuits: an unknown ID or a SystemDoc of 0 returns false without deleting
            // anything.
            return !rs.EOF && rs["SystemDoc"].lValue != 0 && gbDeleteDocument(oClientInfo, lDocumentID);
        }

        /// <summary>Makes a system document a normal (visible) document.</summary>
        public static bool gbConvert2Doc(ClientInfo oClientInfo, int lDocumentID) => mbSetSystemDoc(oClientInfo, lDocumentID, 0);
        /// <summary>Makes the document a system document.</summary>
        public static bool gbConvert2SysDoc(ClientInfo oClientInfo, int lDocumentID) => mbSetSystemDoc(oClientInfo, lDocumentID, -1);
        /// <summary>
        /// True only when a row was updated, so an unknown ID gives false.
        /// </summary>
        private static bool mbSetSystemDoc(ClientInfo oClientInfo, int lDocumentID, int lValue) =>
            DataMethods2.glDBExecutePQ(oClientInfo, "UPDATE tdDocuments SET SystemDoc=@Value WHERE DocumentID=@ID", new QueryParams("ID", lDocumentID).AddParamInt("Value", lValue)) > 0;

        /// <summary>True when the content is kept as private binary.</summary>
        public static bool gbCheckDocIsPrivate(ClientInfo oClientInfo, int lDocumentID)
        {
            Recordset rs = mrsDoc(oClientInfo, lDocumentID);
            return !rs.EOF && rs["PrivateDocID"].lValue > 0;
        }

        /// <summary>True when the document is a link to an external URL.</summary>
        public static bool gbCheckDocIsLink(ClientInfo oClientInfo, int lDocumentID)
        {
            Recordset rs = mrsDoc(oClientInfo, lDocumentID);
            // Private documents keep a file name in DocumentPath, so PrivateDocID is tested first
            // to avoid taking such a name for a link.
            return !rs.EOF && rs["PrivateDocID"].lValue <= 0 && mbIsLink(rs["DocumentPath"].sValue);
        }
        private static bool mbIsLink(string sPath) => sPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || sPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>Document type (tsDocumentTypes) from the content type, else from the file extension; 0 if unknown.</summary>
        public static int glGetDocType(ClientInfo oClientInfo, string sContentType, string sFileName)
        {
            int lType = 0;
            // The content type is compared in lower case against DocumentTypeDescIIS; a miss
            // leaves 0 and falls through to the extension.
            if (!string.IsNullOrEmpty(sContentType))
                lType = DataMethods.glGetDBValuePQ(oClientInfo, "DocumentTypeID", "tsDocumentTypes", "LOWER(DocumentTypeDescIIS)=@Type", new QueryParams("Type", sContentType.ToLowerInvariant()), 0);
            // A null file name becomes "", and "Report.PDF" yields "pdf".
            string sExt = Path.GetExtension(sFileName ?? "").TrimStart('.').ToLowerInvariant();
            // FileExtensions is matched as a ';'-delimited list: "pdf" becomes the pattern
            // "%;pdf;%", which finds ";doc;pdf;" but not ";pdfx;".
            if (lType == 0 && sExt.Length > 0)
                lType = DataMethods.glGetDBValuePQ(oClientInfo, "DocumentTypeID", "tsDocumentTypes", "LOWER(FileExtensions) LIKE @Ext", new QueryParams("Ext", "%;" + sExt + ";%"), 0);
            return lType;
        }

        /// <summary>Path of the document's file relative to sDocPath ("&lt;database&gt;/DocumentPath"); "" for private documents, links and unknown IDs.</summary>
        public static string gsGetDocumentPath(ClientInfo oClientInfo, int lDocumentID)
        {
            Recordset rs = mrsDoc(oClientInfo, lDocumentID);
            // Private documents and links have no file, so they give "" just like an unknown ID.
            if (rs.EOF || rs["PrivateDocID"].lValue > 0 || mbIsLink(rs["DocumentPath"].sValue)) return "";
            // Relative to sDocPath; DocumentTools prefixes sDocPath to read the file, the same
            // layout gbDeleteDocument uses to delete it.
            return oClientInfo.oClientProperties.get_sCurrentDatabase(true) + "/" + rs["DocumentPath"].sValue;
        }

        /// <summary>File name of the document; with bWithPath its stored DocumentPath.</summary>
        public static string gsGetDocumentName(ClientInfo oClientInfo, int lDocumentID, bool bWithPath)
        {
            Recordset rs = mrsDoc(oClientInfo, lDocumentID);
            // Unknown IDs give "". For a private document the stored DocumentPath is its file
            // name, so both modes return that name.
            if (rs.EOF) return "";
            string sPath = rs["DocumentPath"].sValue;
            return bWithPath ? sPath : Path.GetFileName(FileSystem.gsPath(sPath));
        }

        /// <summary>
        /// URL of the document (links as stored, others through the document page), relative to the web root in
        /// bLocalMode, else absolute to the current request; with bWithTag an &lt;A&gt; tag showing sLinkDesc.
        /// </summary>
        public static string gsGetDocumentLink(ClientInfo oClientInfo, bool bSSL, int lDocumentID, bool bWithTag, string sLinkDesc, ref string sTarget, string sAdditionTag = "", bool bLocalMode = false, string sClientID = "", string sLinkAdd = "")
        {
            // Reads DocumentDesc as well, unlike mrsDoc, for the text of the tag.
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "DocumentPath,DocumentDesc,PrivateDocID", "tdDocuments", "DocumentID=@ID", new QueryParams("ID", lDocumentID));
            if (rs.EOF) return "";
            // The default target is written back to the caller through the ref parameter.
            if (string.IsNullOrEmpty(sTarget)) sTarget = "_blank";
            string sURL;
            // Same private-first test as gbCheckDocIsLink: only a non-private http(s) path is used
            // directly as the URL.
            if (rs["PrivateDocID"].lValue <= 0 && mbIsLink(rs["DocumentPath"].sValue)) sURL = rs["DocumentPath"].sValue;
            else
            {
                // Example: web root "/app", ID 5 and ClientID "a b" give
                // "/app/getdocument.aspx?DocumentID=5&ClientID=a+b", followed by sLinkAdd
                // unchanged.
                sURL = oClientInfo.sWebPageRoot + "/getdocument.aspx?DocumentID=" + lDocumentID + (string.IsNullOrEmpty(sClientID) ? "" : "&ClientID=" + HttpUtility.UrlEncode(sClientID)) + sLinkAdd;
                HttpContext oContext = HttpContext.Current;
                // Outside local mode and within a web request, the scheme and the request's host
                // and port are prepended; without a current HttpContext the URL stays relative.
                if (!bLocalMode && oContext != null) sURL = (bSSL ? "https://" : "http://") + oContext.Request.Url.Authority + sURL;
            }
            if (!bWithTag) return sURL;
            // An empty sLinkDesc falls back to the stored description.
            string sDesc = string.IsNullOrEmpty(sLinkDesc) ? rs["DocumentDesc"].sValue : sLinkDesc;
            // The URL and the description are encoded; sTarget and sAdditionTag are inserted as
            // given.
            return "<A HREF=\"" + HttpUtility.HtmlAttributeEncode(sURL) + "\" TARGET=\"" + sTarget + "\" " + sAdditionTag + ">" + HttpUtility.HtmlEncode(sDesc) + "</A>";
        }

        /// <summary>Replaces each marker $DocMail,&lt;DocumentID&gt;[;…]$ in sText with the document's link.</summary>
        public static string gsFillDocuments(ClientInfo oClientInfo, string sText, bool bSSL, bool bWithTag, string sAdditionTag, bool bLocalMode)
        {
            const string sMarker = "$DocMail,";
            int lStart = sText.IndexOf(sMarker, StringComparison.OrdinalIgnoreCase);
            while (lStart >= 0)
            {
                // The closing '$' is searched after the marker; an unterminated marker ends the
                // loop and leaves the rest of the text unchanged.
                int lEnd = sText.IndexOf('$', lStart + sMarker.Length);
                if (lEnd < 0) break;
                // Only the part before the first ';' is the ID: "$DocMail,12;x$" gives "12".
                string sID = sText.Substring(lStart + sMarker.Length, lEnd - lStart - sMarker.Length).Split(';')[0];
                // A non-numeric or unknown ID gives an empty link, so the marker is just removed;
                // "&DocMail=-1" is appended to each getdocument URL.
                string sTarget = "", sLink = int.TryParse(sID, out int lID) ? gsGetDocumentLink(oClientInfo, bSSL, lID, bWithTag, "", ref sTarget, sAdditionTag, bLocalMode, "", "&DocMail=-1") : "";
                // The whole marker, both '$' included, is replaced.
                sText = sText.Substring(0, lStart) + sLink + sText.Substring(lEnd + 1);
                // Searching resumes after the inserted link, so text inside a link is never
                // rescanned as a marker.
                lStart = sText.IndexOf(sMarker, lStart + sLink.Length, StringComparison.OrdinalIgnoreCase);
            }
            return sText;
        }
    }
}
