using System.IO;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Document
{
    /// <summary>Reading and creating documents from files, bytes and strings.</summary>
    public class DocumentTools
    {
        /// <summary>Content of a document: its private binary, else its file below the document path; null when missing.</summary>
        public static byte[] galGetDocumentBinaryData(ClientInfo oClientInfo, int lDocumentID)
        {
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PrivateDocID", "tdDocuments", "DocumentID=@ID", new QueryParams("ID", lDocumentID));
            if (rs.EOF) return null;
            if (rs["PrivateDocID"].lValue > 0) return DocStorage.galGetBinaryData(oClientInfo, rs["PrivateDocID"].lValue, true);
            string sFile = FileSystem.gsPath(oClientInfo.sDocPath + "/" + DocDocumentsT.gsGetDocumentPath(oClientInfo, lDocumentID));
            return System.IO.File.Exists(sFile) ? System.IO.File.ReadAllBytes(sFile) : null;
        }

        /// <summary>Stores the file sFullName as private document sFileName; returns the DocumentID (0 on failure).</summary>
        public static int glFile2PrivateDocument(ClientInfo oClientInfo, string sFileName, string sFullName, string sDesc, string sContentType, int lRefType, int lRefID, bool bSystemDoc)
        {
            return glBin2PrivateDocument(oClientInfo, sFileName, System.IO.File.ReadAllBytes(FileSystem.gsPath(sFullName)), sDesc, sContentType, lRefType, lRefID, bSystemDoc);
        }

        /// <summary>Stores the bytes as private document sFileName, referenced to lRefID of type lRefType when given.</summary>
        public static int glBin2PrivateDocument(ClientInfo oClientInfo, string sFileName, byte[] aData, string sDesc, string sContentType, int lRefType, int lRefID, bool bSystemDoc)
        {
            int lPrivateDocID = DocStorage.glStoreBinary(oClientInfo, aData, sFileName);
            if (lPrivateDocID <= 0) return 0;
            int lDocType = DocDocumentsT.glGetDocType(oClientInfo, sContentType, sFileName);
            return DocDocumentsT.glAddDocument(oClientInfo, "", sFileName, sDesc, sContentType, ref lDocType, lRefType, lRefID, bSystemDoc, lPrivateDocID, false, "", 1, aData.Length / 1024m);
        }

        /// <summary>Stores the text (UTF-8) as private document, not as system document.</summary>
        public static int glStr2PrivateDocument(ClientInfo oClientInfo, string sFileName, FastString oContent, string sDesc)
        {
            return glBin2PrivateDocument(oClientInfo, sFileName, Encoding.UTF8.GetBytes(oContent.sString), sDesc, "", 0, 0, false);
        }
    }
}
