/*
 * Holds the settings of a product-document import run and round-trips them as XML under the root
 * DlgParams, with element names taken from dialog controls. Flags and choices are stored as ints,
 * and XmlIgnore wrapper properties expose them as bool or enum; true is stored as -1 and false as
 * 0. The three Convert methods turn user templates into SQL string expressions by swapping
 * placeholder text for column references, caching each result in a private field on first use.
 */
using dorrador.Sys.Data;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    [XmlRoot("DlgParams")]
    [System.Serializable]
    public class FileImportSettings
    {
        #region ProcessDatabasePart
        /// <summary>
        /// BulkFileImportHandler passes this value when logging each file's result.
        /// </summary>
        [XmlElement("txtImportLogMainID")]
        public int ImportLogMainID { get; set; }
        /// <summary>
        /// The XmlIgnore properties are never written to or read from the XML, so they keep their
        /// defaults after deserialization.
        /// </summary>
        [XmlIgnore]
        public bool IsMappingTest { get; set; }
        [XmlIgnore]
        public int MappingTestFileAmount { get; set; }
        [XmlIgnore]
        public int MappingTestDirectoryAmount { get; set; }
        [XmlElement("cboStartProcessHour")] // Reihenfolge ist wichtig!
        public int ProcessStartHour { get; set; }
        [XmlElement("cboTaskReadyUser")]
        public string ProcessReadyTaskUser { get; set; }
        /// <summary>
        /// Bezeichnung des Importlaufs
        /// </summary>
        [XmlElement("txtImportDesc")]
        public string ImportDescription { get; set; }
        /// <summary>
        /// Muster zur Zuordnung des Dokuments basierend auf einen Feldinhalt
        /// Beispiel für einen fremden Dateinamen 'ABC123_184_824.jpg': 'ABC123-184-*.jp*'
        /// </summary>
        [XmlElement("txtMapping")]
        public string MappingTemplate { get; set; }
        /// <summary>
        /// Pfad zu den zu bearbeitenden Dokumenten unterhalb des Dokumentenpfades
        /// </summary>
        [XmlElement("cboFolder")]
        public string Folder { get; set; }
        /// <summary>
        /// Unterordner einbeziehen
        /// </summary>
        [XmlElement("chkSubFolders")]
        public int lWithSubFolders { get; set; }
        /// <summary>
        /// Only -1 reads as true; any other stored value, including 1, reads as false.
        /// </summary>
        [XmlIgnore]
        public bool WithSubFolders
        {
            set { lWithSubFolders = value ? -1 : 0; }
            get { return lWithSubFolders == -1; }
        }
        /// <summary>
        /// zu berücksichtigende/zu importierende Dateiendungen mit ; (Semikolon) getrennt.
        /// Bsp.: jpg;png
        /// </summary>
        [XmlElement("txtExtensionFilter")]
        public string ExtensionFilter { get; set; }
        /// <summary>
        /// Bestehendes Dokument ersetzen oder alle löschen und neu dazu fügen
        /// </summary>
        [XmlElement("cboActionType")]
        public int lActionType { get; set; }
        /// <summary>
        /// The cast is unchecked: a stored int with no matching ImportActionTypes member comes back
        /// as that raw number.
        /// </summary>
        [XmlIgnore]
        public ImportActionTypes ActionType
        {
            set { lActionType = (int)value; }
            get { return (ImportActionTypes)lActionType; }
        }
        /// <summary>
        /// Dokumentenreferenzen für Webshop-Bilder anlegen
        /// </summary>
        [XmlElement("chkCreateWebshopRef")]
        public int lCreateWebshopDocumentReference { get; set; }
        [XmlElement("cboCreateWebshopRefDetail")]
        public int lWebshopDocumentDetails { get; set; }
        [XmlIgnore]
        public bool CreateWebshopDocumentReference
        {
            set { lCreateWebshopDocumentReference = value ? -1 : 0; }
            get { return lCreateWebshopDocumentReference == -1; }
        }

        /// <summary>
        /// Detail-Einstellungen zur Erstellung von Dokumentenreferenzen für den Webshop
        /// </summary>
        [XmlIgnore]
        public WebshopDocumentPictureDetails WebshopDocumentDetails
        {
            set { lWebshopDocumentDetails = (int)value; }
            get { return (WebshopDocumentPictureDetails)lWebshopDocumentDetails; }
        }
        /// <summary>
        /// Bei der Erzeugung von Webshop-Dokumenten, soll das zuerst gefundene Dokument als Hauptbilder festgelegt werden
        /// </summary>
        [XmlElement("cboSetMainPicture")]
        public int lSetMainPicture { get; set; }
        [XmlIgnore]
        public SetMainPictureOptions SetMainPicture
        {
            set { lSetMainPicture = (int)value; }
            get { return (SetMainPictureOptions)lSetMainPicture; }
        }
        /// <summary>
        /// Wird im tdDocumentLinks als "KeyWord" abgelegt.
        /// </summary>
        [XmlElement("txtCreateAltText")]
        public string AltTextTemplate { get; set; }
        /// <summary>
        /// in diese Dokumentengruppe sind die Dokumente einzoordnen
        /// </summary>
        [XmlElement("cboTargetDocumentGroup")]
        public string TargetDocumentGroup { get; set; }
        /// <summary>
        /// Neuer Dateiname für die Datei. Wird im tdDocumentLinks als FileName abgelegt.
        /// </summary>
        [XmlElement("txtRenameFile")]
        public string NewFileNameTemplate { get; set; }

        /// <summary>
        /// Caches filled by the Convert methods. Because they are tested with IsNullOrEmpty, an
        /// empty result is rebuilt on every call. Changes to the templates or the placeholder list
        /// after the first call are not reflected.
        /// </summary>
        private string _mappingSQLClause;
        private string _newFileNameSQLFields;
        private string _altTextSQLFields;
        #endregion

        /// <summary>
        /// Dokumentenpfad + \Products + \ + Folder
        /// </summary>
        public string GetProcessFolderPath(ClientInfo oClientInfo)
        {
            // Forward slashes in Folder become backslashes. For example, Folder "Img/New" yields
            // the Products path + "\Img\New", and a blank Folder yields the Products path itself.
            string sFolder = FileImportTools.gsGetDocumentFilePath(oClientInfo, "Products");
            if (!string.IsNullOrWhiteSpace(Folder))
                sFolder = sFolder + "\\" + Folder.Replace("/", "\\");

            return sFolder;
        }

        public string ConvertMappingTemplateToSQLClause(List<FieldTemplatePlaceholder> oAllProductPlaceholders)
        {
            if (!string.IsNullOrEmpty(_mappingSQLClause))
                return _mappingSQLClause;

            _mappingSQLClause = MappingTemplate;

            // "*" becomes the SQL LIKE wildcard "%" after gs2Sql. Each placeholder is then
            // replaced by "' + <SQLField> + '", which closes the literal, concatenates the column
            // and reopens it. For example, a placeholder mapped to P.Nr followed by "_*.jpg"
            // becomes "' + P.Nr + '_%.jpg". Placeholders are replaced in list order.
            _mappingSQLClause = Extensions.gs2Sql(_mappingSQLClause).Replace("*", "%");

            foreach (var oPlaceholder in oAllProductPlaceholders)
            {
                _mappingSQLClause = _mappingSQLClause.Replace(oPlaceholder.Placeholder, "' + " + oPlaceholder.SQLField + " + '");
            }

            return _mappingSQLClause;
        }

        public string CovnertAltTextTemplateToSQLFields(List<FieldTemplatePlaceholder> oAllProductPlaceholders)
        {
            if (!string.IsNullOrEmpty(_altTextSQLFields))
                return _altTextSQLFields;

            // Quotes are doubled first so literal text stays inside SQL string literals. Each
            // placeholder then becomes "' + ISNULL(<SQLField>, '') + '", so a NULL column adds an
            // empty string instead of nulling the expression. For example, "Bild " followed by a
            // placeholder mapped to P.Nr gives "'Bild ' + ISNULL(P.Nr, '') + ''". A null
            // AltTextTemplate throws here.
            _altTextSQLFields = AltTextTemplate.Replace("'", "''");

            foreach (var oPlaceholder in oAllProductPlaceholders)
            {
                _altTextSQLFields = _altTextSQLFields.Replace(oPlaceholder.Placeholder, "' + ISNULL(" + oPlaceholder.SQLField + ", '') + '");
            }

            _altTextSQLFields = "'" + _altTextSQLFields + "'";

            return _altTextSQLFields;
        }

        public string CovnertFileNameTemplateToSQLFields(List<FieldTemplatePlaceholder> oAllProductPlaceholders)
        {
            if (!string.IsNullOrEmpty(_newFileNameSQLFields))
                return _newFileNameSQLFields;

            // Built the same way as the alt text expression, but from NewFileNameTemplate.
            _newFileNameSQLFields = NewFileNameTemplate.Replace("'", "''");

            foreach (var oPlaceholder in oAllProductPlaceholders)
            {
                _newFileNameSQLFields = _newFileNameSQLFields.Replace(oPlaceholder.Placeholder, "' + ISNULL(" + oPlaceholder.SQLField + ", '') + '");
            }

            _newFileNameSQLFields = "'" + _newFileNameSQLFields + "'";

            return _newFileNameSQLFields;
        }

        public override string ToString()
        {
            // Writes the public, non-ignored members, so the int-backed fields appear rather than
            // their typed wrappers. The cached SQL strings are private and left out.
            var oXmlSerializer = new XmlSerializer(typeof(FileImportSettings));
            using (StringWriter textWriter = new StringWriter())
            {
                oXmlSerializer.Serialize(textWriter, this);
                return textWriter.ToString();
            }
        }
    }
}
