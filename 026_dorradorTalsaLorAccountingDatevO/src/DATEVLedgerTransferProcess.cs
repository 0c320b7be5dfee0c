/*
 * Uploads stored accounting files to DATEV for a document group and records how the transfer
 * ended. State passes between calls only through client values keyed by the document group and
 * through the batch parameter object. The open step resets a transfer counter and an info message.
 * The batch step stores one DatevService that each processed item reuses. Each item reads a file
 * row, renames it with its ID, checks its size and uploads it, counting each success. The close
 * step deletes the DATEV transfer job if nothing was counted, otherwise finalizes it, and stores a
 * summary message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.DatevOnline
{
    internal class DATEVLedgerTransferProcess : IServerProcess
    {
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // sParams is semicolon-separated, and only field 0, the document group, is used here.
            string[] asParams = sParams.Split(';');
            string sDocumentGroup = asParams[0];

            // The counter is reset to 0 so that the close step counts only uploads from this run.
            ClientValues.gbSetClientValue(oClientInfo, $"DATEVOnline_Transfer_{sDocumentGroup}", 0);
            ClientValues.gbSetClientValue(oClientInfo, $"DATEVOnline_Transfer_{sDocumentGroup}Info", string.Empty);

            return true;
        }

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            string[] asParams = sParams.Split(';');
            string sDSName = asParams[0];

            // Only the transfer list data source is supported; any other name returns false and
            // leaves sItemList unchanged.
            switch (sDSName)
            {
                case "AccountingFileTransferList":
                    sItemList = ClientValues.gsGetClientValueList(oClientInfo, $"DATEVOnline_{sDSName}");
                    break;

                default:
                    return false;
            }
            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // One service instance is shared by every item of the batch, and bProcessItem casts it
            // back from this property.
            oParams.set_Prop("DatevService", new DatevService(oClientInfo));

            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            string[] asParams = sParams.Split(';');
            string sDocumentGroup = asParams[0];
            // Fields 2 and 4 are required, so sParams needs at least five fields or the indexing
            // throws.
            string sClientID = asParams[2];
            string sConsultantNumber = asParams[4];

            int lId = DataTypeFunctions.glCInt(sItemID);
            DatevService oDatevService = (DatevService)oParams.get_vntProp("DatevService", null);

            // A token is requested for every item, and a failure returns false for that item.
            if (!oDatevService.bGetToken())
                return false;

            Recordset rsFile = DataMethods.grsGetDBRecordset(oClientInfo, "[FileName],FileContent,DATEVGuid", "tdTransferAccountingFiles",
                $"FileID={lId}",
                string.Empty, string.Empty, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // If no row matches the ID, nothing is sent, the counter stays unchanged and the item
            // still returns true.
            if (!rsFile.EOF)
            {
                // 20971520 bytes is 20 × 1024 × 1024, which matches the 20MB in the log message.
                int lMaxFileSize = 20971520;

                // Create unique file name
                string sFileName = rsFile["FileName"].sValue;
                // The item ID is added before the extension, so "export.csv" with ID 17 becomes
                // "export_17.csv".
                sFileName = System.IO.Path.ChangeExtension($@"{System.IO.Path.GetFileNameWithoutExtension(sFileName)}_{lId}", System.IO.Path.GetExtension(sFileName));

                // Get file content
                var oContent = Encoding.UTF8.GetBytes(rsFile["FileContent"].sValue);
                // The size is the UTF-8 byte count of the stored text. A file that is too large is
                // only logged, is not counted and does not fail the item.
                if (oContent.Length > lMaxFileSize)
                    oClientInfo.LogSysEvent($"{Dictionary.gsTranslate(oClientInfo, "Die ausgewählte Datei hat die zulässige Größe von 20MB überschritten!")} id={lId}");
                else
                {
                    // Transfer to DATEV
                    if (oDatevService.bDataTransfer(sClientID, sConsultantNumber, new FileParameter(oContent, sFileName, "text/csv")))
                    {
                        // Increase document counter
                        IncreaseClientValue(oClientInfo, $"DATEVOnline_Transfer_{sDocumentGroup}");
                    }
                }
            }

            return true;
        }

        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            string[] asParams = sParams.Split(';');
            string sDocumentGroup = asParams[0];
            string sClientID = asParams[2];
            string sConsultantNumber = asParams[4];

            // A new service is created here instead of the batch's one. If the token fails, false
            // is returned and the info message stays empty from the open step.
            DatevService oDatevService = new DatevService(oClientInfo);

            if (!oDatevService.bGetToken())
                return false;

            ClientValues.gbClearClientValueList(oClientInfo, $"DATEVOnline_{sDocumentGroup}");

            // The value read here is the number of successful uploads that bProcessItem counted.
            int lCount = ClientValues.glGetClientValue(oClientInfo, $"DATEVOnline_Transfer_{sDocumentGroup}", 0);
            string sMessage;

            if (lCount == 0)
            {
                sMessage = Dictionary.gsTranslate(oClientInfo, "Keine Daten wurde an DATEV übergeben.");

                // Delete data transfer job
                if (!oDatevService.bDeleteDataTransferJob(sClientID, sConsultantNumber))
                {
                    // The error text from the failed delete is appended to the message.
                    sMessage += $" {Dictionary.gsTranslate(oClientInfo, oClientInfo.oErrors.sErrText())}";
                }
            }
            else
            {
                // Finalize data transfer job
                if (oDatevService.bFinalizeDataTransfer(sClientID, sConsultantNumber))
                {
                    // A count of one gets its own singular message; higher counts put the number
                    // before the plural text.
                    if (lCount == 1)
                        sMessage = Dictionary.gsTranslate(oClientInfo, "Eine Datei wurde an DATEV übergeben.");
                    else
                        sMessage = $"{lCount} {Dictionary.gsTranslate(oClientInfo, "Dateien wurden an DATEV übergeben.")}";
                }
                else
                {
                    sMessage = Dictionary.gsTranslate(oClientInfo, oClientInfo.oErrors.sErrText());
                }
            }

            ClientValues.gbSetClientValue(oClientInfo, $"DATEVOnline_Transfer_{sDocumentGroup}Info", sMessage);

            return true;
        }

        internal void IncreaseClientValue(ClientInfo oClientInfo, string sValueName)
        {
            // This is a read-modify-write of the client value, and a missing value counts as 0, so
            // the first call stores 1.
            ClientValues.gbSetClientValue(oClientInfo, sValueName, ClientValues.glGetClientValue(oClientInfo, sValueName, 0) + 1);
        }
    }
}
