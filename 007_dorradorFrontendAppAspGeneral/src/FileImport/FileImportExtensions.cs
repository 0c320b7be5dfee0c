/*
 * Turns import and mapping error reasons into text for the user, and joins mapped product numbers
 * into one delimited string. None maps to an empty string. Each listed reason maps to its German
 * source text, translated for the client by Dictionary.gsTranslate. Any other reason maps to its
 * plain enum name, untranslated.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using System.Linq;
using System.Collections.Generic;

namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    public static class FileImportExtensions
    {
        public static string ToUserFriendlyString(this MappedProductErrorReason oMappedProductResult, ClientInfo oClientInfo)
        {
            if (oMappedProductResult == MappedProductErrorReason.None)
                return string.Empty;


            switch (oMappedProductResult)
            {
                case MappedProductErrorReason.ExistingDocumentSkipped:
                    return Dictionary.gsTranslate(oClientInfo, "Dokument existiert bereits");
                case MappedProductErrorReason.NoUniqueExistingDocumentFound:
                    return Dictionary.gsTranslate(oClientInfo, "Kein eindeutig existierends Dokument gefunden");
                case MappedProductErrorReason.CreateDocumentFailed:
                    return Dictionary.gsTranslate(oClientInfo, "Es konnte kein neuer Dokumenten-Datensatz erzeugt werden");
                case MappedProductErrorReason.DeleteExistingDocumentFailed:
                    return Dictionary.gsTranslate(oClientInfo, "Das bereits existierende Dokument konnte nicht gelöscht (ersetzt) werden");
                case MappedProductErrorReason.CopyFileFailed:
                    return Dictionary.gsTranslate(oClientInfo, "Die Datei konnte nicht ins Ziel-Verzeichnis kopiert werden");
            }

            return oMappedProductResult.ToString();
        }

        public static string ToUserFriendlyString(this FileImportErrorReason oFileImportResult, ClientInfo oClientInfo)
        {
            if (oFileImportResult == FileImportErrorReason.None)
                return string.Empty;


            switch (oFileImportResult)
            {
                case FileImportErrorReason.DeleteTempFileFailed:
                    return Dictionary.gsTranslate(oClientInfo, "Die Datei aus dem Temp-Verzeichnis konnte nicht gelöscht werden");
                case FileImportErrorReason.ExtensionNotAllowed:
                    return Dictionary.gsTranslate(oClientInfo, "Die Dateiendung wurde ausgeschlossen");
                case FileImportErrorReason.MappingFailed:
                    return Dictionary.gsTranslate(oClientInfo, "Die Datei konnte keinem Artikel zugeordnet werden");
            }

            return oFileImportResult.ToString();
        }

        public static string MappedProductsNumbersToCSV(this Dictionary<int, MappedProductInfo> oMappedProductInfos, string sDelemiter)
        {
            string sCSV = string.Empty;

            // Aggregate without a seed throws on an empty sequence, so null and empty dictionaries
            // return early with an empty string.
            if (oMappedProductInfos == null || oMappedProductInfos.Count == 0)
                return sCSV;

            // Joins in the dictionary's enumeration order. For example, numbers "A1" and "B2" with
            // ";" give "A1;B2", and a single entry gives just its number with no delimiter.
            sCSV = oMappedProductInfos.Select(x => x.Value.ProductNumber).Aggregate((x, y) => x + sDelemiter + y);

            return sCSV;
        }
    }
}
