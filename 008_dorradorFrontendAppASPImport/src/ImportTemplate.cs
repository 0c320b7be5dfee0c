/*
 * Saves and restores the dialog settings of an import type as named template files. Saving
 * collects the client's stored Call XML of each step, strips two dialog fields and wraps the steps
 * in one document. Loading writes each step's Call back into the client values under the same
 * names. The list method offers the saved names, and two helpers build the folder and file name
 * for all methods.
 */
using System.IO;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.FrontendApp.ASPImport
{
    /// <summary>
    /// Importvorlagen: die Dialogeinstellungen eines Imports (ClientValues "&lt;Importtyp&gt;&lt;Schritt&gt;") als XML-Datei
    /// &lt;Importtyp&gt;&lt;Schritt&gt;Call-XML&lt;/Schritt&gt;…&lt;/Importtyp&gt; unter Template\Import\&lt;importtyp&gt;\ im Anwendungspfad.
    /// </summary>
    public static class ImportTemplate
    {
        /// <summary>
        /// The import type is lowercased, so the folder name does not depend on its case. The
        /// trailing backslash lets the file name be appended directly.
        /// </summary>
        private static string msFolder(ClientInfo oClientInfo, string sImportType) =>
            oClientInfo.sAppPath + "\\Template\\Import\\" + sImportType.ToLower() + "\\";

        /// <summary>
        /// A name without a dot gets ".xml", and any folder part is dropped, so "Kunden" gives
        /// "Kunden.xml" and "sub\x.txt" gives "x.txt".
        /// </summary>
        private static string msFile(string sFile) => Path.GetFileName(sFile.Contains(".") ? sFile : sFile + ".xml");

        /// <summary>True, wenn eine Vorlage dieses Namens unter einem Importtyp existiert.</summary>
        public static bool gbExists(ClientInfo oClientInfo, string sFile)
        {
            string sRoot = FileSystem.gsPath(oClientInfo.sAppPath + "\\Template\\Import");
            // A match under any import type's folder counts, not only one type.
            return Directory.Exists(sRoot) && Directory.GetFiles(sRoot, msFile(sFile), SearchOption.AllDirectories).Length > 0;
        }

        /// <summary>Speichert die Einstellungen ohne Quelldatei und Vorlagenauswahl.</summary>
        public static bool gbSaveTemplate(ClientInfo oClientInfo, string sImportType, string sFile, string sDesc)
        {
            // The LIKE prefix matches every client value whose name starts with the import type,
            // one per dialog step.
            var oParams = new QueryParams().AddParamString("ClientID", oClientInfo.sClientID).AddParamString("Name", sImportType + "%");
            Recordset oRs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ValueName,ClientValue", "tsClientValues", "ClientID=@ClientID AND ValueName LIKE @Name", oParams, "", "ValueName");
            // The import type becomes the root element name, and the description is encoded for
            // the attribute.
            var sb = new StringBuilder("<" + sImportType + " Desc=\"" + XmlFunctions.gsXMLEncode(sDesc) + "\">");
            for (; !oRs.EOF; oRs.MoveNext())
            {
                var oCall = new XmlDocument();
                // Values that do not parse as XML are skipped.
                if (!oCall.loadXML(oRs[1].sValue)) continue;
                XmlNode oDlg = oCall.selectSingleNode("//Call/Params/DlgParams");
                foreach (string sNode in new[] { "txtSource", "cboTemplates" })
                {
                    // oDlg is null when the Call has no DlgParams, and then nothing is removed.
                    XmlNode oNode = oDlg?.selectSingleNode(sNode);
                    if (oNode != null) oDlg.removeChild(oNode);
                }
                // The part after the type becomes the step element, so a value "XStep1" of type
                // "X" gives "Step1".
                string sStep = oRs[0].sValue.Substring(sImportType.Length);
                sb.Append("<" + sStep + ">" + oCall.xml + "</" + sStep + ">");
            }
            sb.Append("</" + sImportType + ">");
            var oXML = new XmlDocument();
            // The whole text is parsed again. If the type or a step is not a valid element name,
            // nothing is saved and false is returned.
            if (!oXML.loadXML(sb.ToString())) return false;
            FileSystem.CreateFolder(msFolder(oClientInfo, sImportType));
            oXML.save(msFolder(oClientInfo, sImportType) + msFile(sFile));
            return true;
        }

        /// <summary>Lädt die Einstellungen einer Vorlage in die ClientValues.</summary>
        public static bool gbLoadTemplate(ClientInfo oClientInfo, string sImportType, string sFile)
        {
            string sPath = msFolder(oClientInfo, sImportType) + msFile(sFile);
            // With no file, the client values stay unchanged.
            if (!FileSystem.FileExists(sPath)) return false;
            var oXML = new XmlDocument();
            oXML.load(sPath);
            // Each child of the root is one step, and its name rebuilds the client value name type
            // + step, matching the save.
            foreach (XmlNode oStep in oXML.selectSingleNode("//" + sImportType).childNodes())
            {
                XmlNode oCall = oStep.selectSingleNode("Call");
                // Client values of steps that the template lacks keep their current content.
                if (oCall != null) ClientValues.gbSetClientValue(oClientInfo, sImportType + oStep.nodeName, oCall.xml);
            }
            return true;
        }

        /// <summary>Namen der Vorlagen eines Importtyps, mit ";" getrennt.</summary>
        public static string gsGetTemplateList(ClientInfo oClientInfo, string sImportType)
        {
            string sFolder = FileSystem.gsPath(msFolder(oClientInfo, sImportType));
            // A missing folder gives an empty list string.
            if (!Directory.Exists(sFolder)) return "";
            var o = Directory.GetFiles(sFolder, "*.xml");
            for (int i = 0; i < o.Length; i++) o[i] = Path.GetFileNameWithoutExtension(o[i]);
            System.Array.Sort(o);
            // For example, B.xml and A.xml give "A;B".
            return string.Join(";", o);
        }
    }
}
