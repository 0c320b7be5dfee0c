using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.ASPImport
{
    /// <summary>
    /// Die Importdatei (Textdatei) aus dem Datenquellen-Dialog (GetDataSource): txtSource (Datei),
    /// cboDelimiter (Trennzeichen, "TAB" für Tabulator, Standard ";"), cboTextQualifier (Texterkennung, Standard "),
    /// chkFirstLine (-1: erste Zeile enthält die Feldnamen). Die zuletzt gelesene Zeile wird für das Protokoll gehalten.
    /// </summary>
    public static class ImportFile
    {
        [ThreadStatic] private static string msLine;

        private static string msParam(XmlDocument oXML, string sName, string sDefault)
        {
            XmlNode oNode = oXML.selectSingleNode("//Call/Params/DlgParams/" + sName);
            return oNode == null || oNode.text.bIsNullOrEmpty() ? sDefault : oNode.text;
        }

        private static string msDelimiter(XmlDocument oXML)
        {
            string s = msParam(oXML, "cboDelimiter", ";");
            return s.ToUpper() == "TAB" ? "\t" : s;
        }

        /// <summary>Pfad der Importdatei; relative Angaben liegen unter dem Dokumentenpfad.</summary>
        public static string gsGetSourcePath(ClientInfo oClientInfo, XmlDocument oXML)
        {
            string sFile = msParam(oXML, "txtSource", "");
            return Path.IsPathRooted(sFile) ? sFile : oClientInfo.sDocPath + "\\" + sFile;
        }

        public static FileReader goGetTextStream(ClientInfo oClientInfo, XmlDocument oXML)
        {
            msLine = null;
            return FileSystem.OpenTextFile(gsGetSourcePath(oClientInfo, oXML));
        }

        /// <summary>Löscht die hochgeladene Importdatei nach dem Import.</summary>
        public static void mDeleteSourceFiles(ClientInfo oClientInfo, XmlDocument oXML)
        {
            string sPath = gsGetSourcePath(oClientInfo, oXML);
            if (FileSystem.FileExists(sPath)) FileSystem.DeleteFile(sPath, true);
        }

        /// <summary>True, wenn die erste Zeile die Feldnamen enthält (und übersprungen wird).</summary>
        public static bool gbGetFirstLine(ref ClientInfo oClientInfo, ref XmlDocument oXML) => msParam(oXML, "chkFirstLine", "0").gbCBool();

        /// <summary>Nächste Zeile als Feldliste (Trennzeichen außerhalb der Texterkennung); null am Dateiende.</summary>
        public static string[] gasGetLineArray(ref ClientInfo oClientInfo, ref XmlDocument oXML, ref FileReader oTextStream)
        {
            msLine = oTextStream.ReadLine();
            if (msLine == null) return null;
            return msSplit(msLine, msDelimiter(oXML), msParam(oXML, "cboTextQualifier", "\"")).ToArray();
        }

        private static List<string> msSplit(string sLine, string sDelimiter, string sQualifier)
        {
            var oFields = new List<string>();
            var sb = new StringBuilder();
            bool bQuoted = false;
            for (int i = 0; i < sLine.Length; i++)
            {
                if (sQualifier.Length > 0 && string.CompareOrdinal(sLine, i, sQualifier, 0, sQualifier.Length) == 0)
                {
                    // doppelte Texterkennung im Text steht für das Zeichen selbst
                    if (bQuoted && string.CompareOrdinal(sLine, i + sQualifier.Length, sQualifier, 0, sQualifier.Length) == 0) { sb.Append(sQualifier); i += 2 * sQualifier.Length - 1; }
                    else { bQuoted = !bQuoted; i += sQualifier.Length - 1; }
                }
                else if (!bQuoted && string.CompareOrdinal(sLine, i, sDelimiter, 0, sDelimiter.Length) == 0) { oFields.Add(sb.ToString()); sb.Clear(); i += sDelimiter.Length - 1; }
                else sb.Append(sLine[i]);
            }
            oFields.Add(sb.ToString());
            return oFields;
        }

        /// <summary>Anzahl der Trennzeichen in der zuletzt gelesenen Zeile.</summary>
        public static int glCountDelimiter(ClientInfo oClientInfo, XmlDocument oXML) =>
            msLine == null ? 0 : msSplit(msLine, msDelimiter(oXML), msParam(oXML, "cboTextQualifier", "\"")).Count - 1;

        /// <summary>Schreibt die Kopfzeile ins Fehlerprotokoll.</summary>
        public static void gProtokollErrorline(ClientInfo oClientInfo, int lImportID) => gbProtokollErrorline(oClientInfo, lImportID, "");

        /// <summary>Schreibt die zuletzt gelesene Zeile mit der Bemerkung ins Fehlerprotokoll.</summary>
        public static bool gbProtokollErrorline(ClientInfo oClientInfo, int lImportID, string sREM) =>
            mbLog(oClientInfo, "tdBaseImportErrorLines", "ImportErrorID", lImportID, sREM);

        public static bool gbProtokollDuplicateline(ClientInfo oClientInfo, int lImportID, string sREM) =>
            mbLog(oClientInfo, "tdBaseImportDuplicateLines", "ImportDuplicateID", lImportID, sREM);

        private static bool mbLog(ClientInfo oClientInfo, string sTable, string sKey, int lImportID, string sREM)
        {
            string sLine = (msLine ?? "") + (sREM.bIsNullOrEmpty() ? "" : " " + sREM);
            var oParams = new QueryParams("ID", RecordID.glGetNextRecordID(oClientInfo, sTable));
            oParams.AddParamInt("ImportID", lImportID);
            oParams.AddParamString("ImportLine", sLine);
            return DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO " + sTable + " (" + sKey + ",ImportID,ImportLine) VALUES (@ID,@ImportID,@ImportLine)", oParams) == 1;
        }

        public static void gDeleteProtokoll(ClientInfo oClientInfo, int lImportID) =>
            DataMethods2.glDBDelete(oClientInfo, "tdBaseImportErrorLines", "ImportID=" + lImportID);
    }
}
