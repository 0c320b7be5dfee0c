using dorrador.Sys.Data;

namespace dorrador.Sys.Document
{
    /// <summary>Binary content of private documents (table tdDocumentBinary).</summary>
    public class DocStorage
    {
        /// <summary>Stores the bytes and returns the new PrivateDocID.</summary>
        public static int glStoreBinary(ClientInfo oClientInfo, byte[] aData, string sFileName = "")
        {
            int lID = RecordID.glGetNextRecordID(oClientInfo, "tdDocumentBinary");
            QueryParams oParams = new QueryParams("PrivateDocID", lID).AddParam("BinaryData", aData ?? new byte[0]).AddParamString("FileName", sFileName ?? "");
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdDocumentBinary (PrivateDocID,BinaryData,FileName) VALUES (@PrivateDocID,@BinaryData,@FileName)", oParams) > 0 ? lID : 0;
        }

        /// <summary>Content of a PrivateDocID (bPrivateDocID) or of a DocumentID; null when there is none.</summary>
        public static byte[] galGetBinaryData(ClientInfo oClientInfo, int lID, bool bPrivateDocID = false)
        {
            if (!bPrivateDocID) return DocumentTools.galGetDocumentBinaryData(oClientInfo, lID);
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "BinaryData", "tdDocumentBinary", "PrivateDocID=@ID", new QueryParams("ID", lID));
            return rs.EOF ? null : rs["BinaryData"].Value as byte[];
        }
    }
}
