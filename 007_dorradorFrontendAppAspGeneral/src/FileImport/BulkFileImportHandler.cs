/*
 * Runs one import over a set of per-file handlers keyed by string, all sharing the same client
 * info, placeholder list and settings. The extension check and product mapping passes re-filter
 * handlers by their Error flag at call time, so a handler flagged by an earlier pass is left out
 * of later ones. ImportAllFiles imports only error-free handlers but writes a log entry for every
 * handler under the settings' ImportLogMainID.
 */
using dorrador.Sys.Data;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    public class BulkFileImportHandler
    {
        public FileImportSettings oFileImportSettings { get; set; }
        public List<FieldTemplatePlaceholder> oListAllPlaceholders { get; private set; }
        public Dictionary<string, FileImportHandler> oFileImportHandlers { get; private set; }
        public ClientInfo oClientInfo { get; private set; }

        public BulkFileImportHandler(ClientInfo oClientInfo, Dictionary<string, FileImportHandler> oFileImportHandlers, List<FieldTemplatePlaceholder> oListAllPlaceholders, FileImportSettings oFileImportSettings)
        {
            this.oFileImportHandlers = oFileImportHandlers;
            this.oClientInfo = oClientInfo;
            this.oListAllPlaceholders = oListAllPlaceholders;
            this.oFileImportSettings = oFileImportSettings;

            // Links each handler back to this instance. The dictionary is kept by reference, so
            // handlers added to it later get no back-link.
            foreach (var oFileImportHandler in oFileImportHandlers.Values)
                oFileImportHandler.BulkFileImportHandler = this;
        }

        public List<FileImportHandler> GetFileImportHanldersList(bool Error)
        {
            return oFileImportHandlers.Where(oHandler => (oHandler.Value.Error == Error)).Select(x => x.Value).ToList();
        }

        public Dictionary<string, FileImportHandler> GetFileImportHanldersDictionary(bool Error)
        {
            return oFileImportHandlers.Where(oHandler => (oHandler.Value.Error == Error)).ToDictionary(x => x.Key, y => y.Value);
        }

        internal void ImportAllFiles()
        {
            foreach (var oHandler in oFileImportHandlers.Values)
            {
                if(!oHandler.Error)
                    oHandler.gbImportFile(oClientInfo, oListAllPlaceholders);
                // Logging sits outside the Error check so failed files are recorded too.
                oHandler.gLogFileImportResult(oClientInfo, oFileImportSettings.ImportLogMainID);
            }
        }

        internal void CheckAllFileExtentions()
        {
            foreach (var oHandler in GetFileImportHanldersList(false))
            {
                oHandler.gbCheckExtensionAllowed();
            }
        }

        internal void MapAllFilesToProducts()
        {
            foreach (var oHandler in GetFileImportHanldersList(false))
            {
                oHandler.gbMapFileToProducts(oClientInfo, oListAllPlaceholders);
            }
        }
    }
}
