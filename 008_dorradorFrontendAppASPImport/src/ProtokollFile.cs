/*
 * Streams the stored lines for one import as UTF-16 byte chunks, one row at a time. goGetFile runs
 * the query, keeps the recordset in the shared field rs and returns the first line. gbMoreData and
 * goGetNextData then read the remaining rows from that same recordset, so goGetFile must be called
 * first.
 */
namespace dorrador.FrontendApp.ASPImport
{
    using System.Text;

    using dorrador.Sys.Data;
    using static dorrador.Sys.Data.PublicEnums;
    using dorrador.Sys.Tools;


    public class ProtokollFile
    {
        private Recordset rs;
        private string msTable = null;
        private string msId = null;

        /// <summary>
        /// Falls back to the import error line table, ordered by its own ID column.
        /// </summary>
        public ProtokollFile()
        {
            msTable = "tdBaseImportErrorLines";
            msId = "ImportErrorID";
        }

        public ProtokollFile(string sTable, string sId)
        {
            msTable = sTable;
            msId = sId;
        }
        
        public bool gbRowsExists(ClientInfo oClientInfo, int lImportID)
        {
            return DataMethods.gbDBExists(oClientInfo, "1", msTable, "ImportID=" + lImportID, wfEnumDataSources.wfDataSourceClient);
        }

        public byte[] goGetFile(ClientInfo oClientInfo, int lImportID)
        {
            // Replaces any recordset from an earlier call, restarting the stream for this import.
            rs = rsGetRecordSet(oClientInfo, lImportID);
            
            if (! rs.EOF)
            {
                // Appends CRLF so the concatenated chunks form one text with a line per row.
                byte[] buf = new UnicodeEncoding().GetBytes(rs.get_Fields("ImportLine").sValue + StringFunctions.vbCrLf());
                rs.MoveNext();
                return buf;
            }
            else
                return new UnicodeEncoding().GetBytes(" ");
        }

        public bool gbMoreData()
        {
            return ! rs.EOF;
        }

        /// <summary>
        /// Call only while gbMoreData is true; each call returns one row and advances rs.
        /// </summary>
        public byte[] goGetNextData()
        {
            byte[] buf = new UnicodeEncoding().GetBytes(rs.get_Fields("ImportLine").sValue + StringFunctions.vbCrLf());
            rs.MoveNext();
            return buf;
        }


        private Recordset rsGetRecordSet(ClientInfo oClientInfo, int lImportID)
        {
            // Ordering by the ID column returns the lines in the order they were stored.
            string q = "SELECT * FROM " + msTable + " WHERE ImportID=" + lImportID +
                " ORDER BY " + msId;
                                        
            return DataMethods.grsGetDBRecordsetDirect(oClientInfo, q);
        }

    }
}
