/*
 * Models one MIME part of an e-mail, either a text body or an attachment, as header fields plus
 * its content as text and as raw bytes. A part is filled in one of three ways. It can come from a
 * stored content row, which also loads the stored bytes. It can come from a document ID through
 * bSetDocumentInfo, which checks read permission and can switch to a specific stored version. Or
 * it can be built directly from a type and a body. bResetDocSyntax rewrites document links inside
 * the body into $DocMail,<id>$ placeholders, and sGetIntegratedDocs reads those placeholders back
 * into a comma-separated ID list, so it only finds IDs once the placeholders are present.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Collections.Generic;
using dorrador.Sys.Document;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
namespace dorrador.Sys.Email
{
    public class EMailContent
    {
        /// <summary>
        /// Every string header starts as an empty string in each constructor, so callers can
        /// compare against "" without null checks.
        /// </summary>
        public string sContentType;
        public string sContentTypeCharSet;
        public string sContentTypeName;
        public string sContentTypeBoundary;
        public string sContentTransferEncoding;
        public string sContentDisposition;
        public string sContentDispositionFileName;
        public string sContentID;
        /// <summary>
        /// For a part loaded from a content row, this text is filled from asContentBody only when
        /// the part is not linked to a document (lDocID is 0).
        /// </summary>
        public string sContentBody;
        public string sImage;
        /// <summary>
        /// Raw stored bytes of the content; only the recordset constructor loads them, and only
        /// when PrivateDocID is positive, so otherwise this stays null.
        /// </summary>
        public byte[] asContentBody;
        public int lContentIDInternal;
        public int lDocumentType;
        /// <summary>
        /// Key handed to DocStorage to fetch the content bytes; bSetDocumentInfo may replace it
        /// with the key of a requested document version.
        /// </summary>
        public int lPrivateDocID;
        public int lDocID;
        /// <summary>
        /// Display name for the attachment: the disposition file name when one is set, otherwise
        /// the Content-Type name, which may itself be empty.
        /// </summary>
        public string sAttachmantDesc
        {
            get
            {
                if (!string.IsNullOrEmpty(sContentDispositionFileName))
                {
                    return sContentDispositionFileName;
                }
                else
                {
                    return sContentTypeName;
                }
            }
        }
        public EMailContent()
        {
            sContentType = string.Empty;
            sContentTypeCharSet = string.Empty;
            sContentTypeName = string.Empty;
            sContentTypeBoundary = string.Empty;
            sContentTransferEncoding = string.Empty;
            sContentDisposition = string.Empty;
            sContentDispositionFileName = string.Empty;
            sContentID = string.Empty;
            sContentBody = string.Empty;
            sImage = string.Empty;
        }
        /// <summary>
        /// The result of bSetDocumentInfo is not passed on, so a denied or unknown document yields
        /// a part with empty headers rather than a failed construction.
        /// </summary>
        public EMailContent(ClientInfo oClientInfo, int lDocumentID, int lPrivateDocID)
        {
            sContentType = string.Empty;
            sContentTypeCharSet = string.Empty;
            sContentTypeName = string.Empty;
            sContentTypeBoundary = string.Empty;
            sContentTransferEncoding = string.Empty;
            sContentDisposition = string.Empty;
            sContentDispositionFileName = string.Empty;
            sContentID = string.Empty;
            sContentBody = string.Empty;
            sImage = string.Empty;
            bSetDocumentInfo(oClientInfo, lDocumentID, lPrivateDocID);
        }
        /// <summary>
        /// Builds a plain part from a type and a body, for example ("text/plain", "Hello"); all
        /// other headers stay empty.
        /// </summary>
        public EMailContent(string sContentType, string sContentBody)
        {
            this.sContentType = string.Empty;
            sContentTypeCharSet = string.Empty;
            sContentTypeName = string.Empty;
            sContentTypeBoundary = string.Empty;
            sContentTransferEncoding = string.Empty;
            sContentDisposition = string.Empty;
            sContentDispositionFileName = string.Empty;
            sContentID = string.Empty;
            this.sContentBody = string.Empty;
            sImage = string.Empty;
            this.sContentType = sContentType;
            this.sContentBody = sContentBody;
        }
        /// <summary>
        /// Columns of the content row map one-to-one onto the header fields; the bytes are fetched
        /// only when PrivateDocID is positive.
        /// </summary>
        public EMailContent(ClientInfo oClientInfo, Recordset rs)
        {
            sContentType = string.Empty;
            sContentTypeCharSet = string.Empty;
            sContentTypeName = string.Empty;
            sContentTypeBoundary = string.Empty;
            sContentTransferEncoding = string.Empty;
            sContentDisposition = string.Empty;
            sContentDispositionFileName = string.Empty;
            sContentID = string.Empty;
            sContentBody = string.Empty;
            sImage = string.Empty;
            sContentID = rs.get_Fields("ContentIDProvider").sValue;
            sContentType = rs.get_Fields("ContentType").sValue;
            sContentTypeCharSet = rs.get_Fields("ContentTypeCharset").sValue;
            sContentTypeName = rs.get_Fields("ContentTypeName").sValue;
            sContentTypeBoundary = rs.get_Fields("ContentTypeBoundary").sValue;
            sContentTransferEncoding = rs.get_Fields("ContentTransferEncoding").sValue;
            sContentDisposition = rs.get_Fields("ContentDisposition").sValue;
            sContentDispositionFileName = rs.get_Fields("ContentDispositionFileName").sValue;
            lPrivateDocID = rs.get_Fields("PrivateDocID").lValue;
            lDocID = rs.get_Fields("DocumentID").lValue;

            if (lPrivateDocID > 0)
            {
                asContentBody = DocStorage.galGetBinaryData(oClientInfo, lPrivateDocID, true);
                if (asContentBody != null)
                {
                    // A part linked to a document keeps its content only as bytes; an unlinked one
                    // is decoded with Encoding.Unicode (UTF-16 little-endian), so its stored bytes
                    // must use that encoding to read correctly.
                    if (lDocID == 0)
                    {
                        sContentBody = System.Text.Encoding.Unicode.GetString(asContentBody);
                    }
                }
                else
                {
                    // When the bytes are gone, the body becomes a translated notice that the
                    // content is no longer stored in the document database, so the part still
                    // shows something.
                    sContentBody = Main.Dictionary.gsTranslate(oClientInfo, "Der Inhalt dieser Nachricht ist nicht mehr in Ihrer Dokumentendatenbank gespeichert.");
                }
            }
        }
        /// <summary>
        /// Loads the document's current version; passing 0 skips the version lookup, which only
        /// runs for values above 1.
        /// </summary>
        public bool bSetDocumentInfo(ClientInfo oClientInfo, int lDocumentID)
        {
            return bSetDocumentInfo(oClientInfo, lDocumentID, 0);
        }
        public bool bSetDocumentInfo(ClientInfo oClientInfo, int lDocumentID, int lPrivateDocID)
        {
            // Document IDs below 1 are rejected without any database access.
            if (lDocumentID < 1)
            {
                return false;
            }
            else
            {
                //'Sicherheitspruefung, ob zugriff erlaubt
                bool bReturn = default;
                // The permission check runs only for private documents and never for the user
                // named Shop; every other case counts as allowed.
                if (oClientInfo.oClientProperties.sCurrentUser != "Shop" && DocDocumentsT.gbCheckDocIsPrivate(oClientInfo, lDocumentID))
                {
                    bReturn = DocPermissions.gbCheckDocPermission(oClientInfo, lDocumentID, DocPermissions.AccessRightsEnum.Read, "");
                }
                else
                {
                    bReturn = true;
                }
                if (bReturn)
                {
                    // The LEFT JOIN lets a document whose type has no match in tsDocumentTypes
                    // still return a row.
                    Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PrivateDocID,DocumentDesc,DocumentPath,DocumentTypeDesc,t.Image,d.DocumentType", "tdDocuments d LEFT JOIN tsDocumentTypes t on d.DocumentType=t.DocumentTypeID", "d.DocumentID=" + Conversions.ToString(lDocumentID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                    // An unknown document ID yields false and leaves the fields unchanged.
                    if (rs.EOF)
                    {
                        return false;
                    }
                    else
                    {
                        lDocID = lDocumentID;
                        sImage = rs["Image"].sValue;
                        lDocumentType = rs["DocumentType"].lValue;
                        this.lPrivateDocID = rs["PrivateDocID"].lValue;
                        //'Dokumentenname
                        sContentTypeName = rs["DocumentDesc"].sValue;
                        //'Typ..
                        sContentType = rs["DocumentTypeDesc"].sValue;
                        //'Den Dateinamen des DFC
                        sContentDispositionFileName = rs["DocumentPath"].sValue;
                        // A caller-supplied version is used only when it is above 1 and differs
                        // from the current one. For example, with a current PrivateDocID of 12, a
                        // request for 9 looks up version 9 in tdDocumentVersions, while a request
                        // for 0 or 1 keeps 12.
                        if (lPrivateDocID > 1 && this.lPrivateDocID != lPrivateDocID)
                        {
                            //'Wenn sich das Dokument in der Zwischenzeit geändert hat, können infos auch erst hier abweichen.
                            //'Wenn das so ist, dann Infos auf die neue Version richtigstellen.
                            rs = DataMethods.grsGetDBRecordset(oClientInfo, "DocumentTypeDesc,DocumentPath", "tdDocumentVersions", "DocumentID=" + Conversions.ToString(lDocumentID) + " AND PrivateDocID=" + Conversions.ToString(lPrivateDocID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                            // If the requested version is not found, the current version's data
                            // stays. If it is found, only non-empty path and type values override
                            // it, and the path becomes both the file name and the type name.
                            if (rs.EOF == false)
                            {
                                this.lPrivateDocID = lPrivateDocID;
                                string sDocFileName = rs["DocumentPath"].sValue;
                                string sDocFileType = rs["DocumentTypeDesc"].sValue;
                                if (!string.IsNullOrEmpty(sDocFileName))
                                {
                                    sContentDispositionFileName = sDocFileName;
                                    sContentTypeName = sDocFileName;
                                }
                                if (!string.IsNullOrEmpty(sDocFileType))
                                {
                                    sContentType = sDocFileType;
                                }
                            }
                        }
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Runs two passes, first for the HTML-escaped marker &amp;amp;DocMail=-1 and then for the
        /// plain &amp;DocMail=-1. Each pass searches a snapshot taken before the pass, while
        /// replacements go into sContentBody, so search positions stay valid as the body changes.
        /// The second pass starts from the first pass's result, and the method always returns true.
        /// </summary>
        public bool bResetDocSyntax()
        {

            //'ES auch im Body nach den DocSyntax suchen, wird bei der Verknüpfung im Dokument ersetzt
            string sContent = sContentBody;
            int lPos = StringFunctions.InStr(0, sContent, "&amp;DocMail=-1", true);
            while (lPos > 0)
            {
                if (lPos > 0)
                {
                    // Takes the http or https URL that ends right after the marker; an empty
                    // result means no URL start was found before a space or '<'.
                    string sUrl = msGetURL(sContent, lPos + "&amp;DocMail=-1".Length);
                    if (sUrl != "")
                    {
                        string[] asUrlPart = StringFunctions.Split(sUrl, "&");
                        foreach (string sUrlpart in asUrlPart)
                        {
                            if (StringFunctions.Left(sUrlpart, "amp;DocumentID=".Length) == "amp;DocumentID=")
                            {
                                string sUrlDocID = StringFunctions.Mid(sUrlpart, "amp;DocumentID=".Length + 1);
                                // Every occurrence of the URL is replaced, not only the one at
                                // lPos, so repeated identical links each become a placeholder.
                                sContentBody = StringFunctions.Replace(sContentBody, sUrl, "$DocMail," + sUrlDocID + "$", true);
                            }
                        }
                    }
                }
                // Continues after the current marker in the unchanged snapshot.
                lPos = StringFunctions.InStr(lPos + "&amp;DocMail=-1".Length, sContent, "&amp;DocMail=-1", true);
            }
            sContent = sContentBody;
            lPos = StringFunctions.InStr(0, sContent, "&DocMail=-1", true);
            while (lPos > 0)
            {
                if (lPos > 0)
                {
                    string sUrl = msGetURL(sContent, lPos + "&DocMail=-1".Length);
                    if (sUrl != "")
                    {
                        string[] asUrlPart = StringFunctions.Split(sUrl, "&");
                        foreach (string sUrlpart in asUrlPart)
                        {
                            if (StringFunctions.Left(sUrlpart, "DocumentID=".Length) == "DocumentID=")
                            {
                                string sUrlDocID = StringFunctions.Mid(sUrlpart, "DocumentID=".Length + 1);
                                sContentBody = StringFunctions.Replace(sContentBody, sUrl, "$DocMail," + sUrlDocID + "$", true);
                            }
                        }
                    }
                }
                lPos = StringFunctions.InStr(lPos + "&DocMail=-1".Length, sContent, "&DocMail=-1", true);
            }
            return true;
        }
        /// <summary>
        /// Collects IDs from $DocMail,&lt;id&gt;[;...]$ placeholders in body order, parsing only
        /// the text before the first ';' and skipping zero. For example, a body holding
        /// $DocMail,42$ and $DocMail,7;x$ returns "42,7", and an ID that appears twice is listed
        /// twice. A body with no placeholder returns an empty string.
        /// </summary>
        public string sGetIntegratedDocs()
        {
            //Zeichenkolkenmatching für eingebettete Dokumente im Body
            string sReturn = "";
            bool bEndString = false;
            int lDocID;
            int iStartIndex = 1;
            string sMatch;
            string[] asDocIDList;
            int iDocID = 0;
            while (bEndString == false)
            {
                lDocID = StringFunctions.InStr(iStartIndex, sContentBody, "$DocMail,", true);
                if (lDocID > 0)
                {
                    //'Finde „$“, um Stelle für Termination zu bekommen
                    iStartIndex = StringFunctions.InStr(lDocID + 1, sContentBody, "$", true);
                    // The length runs from the end of the "$DocMail," prefix to the closing '$',
                    // so only the ID text is taken.
                    sMatch = StringFunctions.Mid(sContentBody, lDocID + StringFunctions.Len("$DocMail,"), iStartIndex - lDocID - StringFunctions.Len("$DocMail,"));
                    asDocIDList = StringFunctions.Split(sMatch, ";");
                    try
                    {
                        // A failed conversion is swallowed so one malformed placeholder does not
                        // stop the scan.
                        iDocID = DataTypeFunctions.glCInt(asDocIDList[0]);
                    }
                    catch (Exception ex)
                    {
                        Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                    if (iDocID != 0)
                    {
                        if (sReturn != "")
                        {
                            sReturn = sReturn + ",";
                        }
                        sReturn = sReturn + iDocID.ToString();
                    }
                }
                else
                {
                    bEndString = true;
                }
            }
            return sReturn;
        }
        private string msGetURL(string sContent, int lStart)
        {
            int iPos;
            for (iPos = lStart - 1; iPos >= 0; iPos -= 1)
            {
                if (sContent[iPos].ToString() == " " | sContent[iPos].ToString() == "<")
                {
                    return "";
                }
                else if (iPos >= 8)
                {
                    if (StringFunctions.Mid(sContent, iPos - 7, 7) == "http://")
                    {
                        return StringFunctions.Mid(sContent, iPos - 7, lStart - iPos + 7);
                    }
                }
                else
                {
                    return "";
                }
                if (iPos >= 9)
                {
                    if ((StringFunctions.Mid(sContent, iPos - 8, 8) == "https://"))
                    {
                        return StringFunctions.Mid(sContent, iPos - 8, lStart - iPos + 8);
                    }
                }
            }
            return "";
        }
    }
}
