/*
 * Saves the carrier-template edit form. The new form values are loaded as XML, and each edit page
 * registered for this form in the system data source is looked up. Each page's dialog parameters
 * then drive either an UPDATE of the existing template row or an INSERT of a new one. A new
 * template also gets copies of the additional-service rows of the template named by the copy
 * source. Errors go to the client's error list and are reported by returning false.
 */
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Base.Updates.wfIBaseUpdate;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class BaseShipmentCarrierTemplates : dorrador.TalsaLor.Base.Updates.wfIBaseUpdate.IBaseUpdate
    {
        /// <summary>
        /// Returns true when nothing failed, including when no pages are registered. The first
        /// failed insert stops the loop and returns false, so pages after it are not processed.
        /// </summary>
        public bool gbBaseUpdate(ClientInfo oClientInfo, BaseUpdateInfo oUpdate)
        {
            string sOriginalValues;
            string sIncomingvalues;

            sOriginalValues = XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlOrigValues);
            sIncomingvalues = XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlNewValues);

            var oXML = new XmlDocument();
            // An unreadable form payload ends the save with a translated error before any database
            // access.
            if ((!oXML.loadXML(sIncomingvalues)))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Formulardaten konnten nicht geladen werden"));
                return false;
            }

            Recordset rsPages;

            rsPages = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsBaseEditPages", "BaseEditName=" + DataTools.gsStr2Sql("BaseShipmentCarrierTemplates"), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // No registered pages means nothing to write, which still counts as success.
            if ((rsPages.EOF)) return true;

            while (!rsPages.EOF)
            {
                XmlNode oDlgParams;
                string sUpdate = "";
                string sCols = "";
                string sValues = "";

                try
                {
                    // The page index picks the XML section: PageIndex 2 gives the path
                    // //XmlMasterPage2/DlgParams. A failed select is treated like a missing node,
                    // so that page is skipped.
                    oDlgParams = oXML.selectSingleNode("//XmlMasterPage" + rsPages.get_Item("PageIndex").lValue.ToString() + "/DlgParams");
                }
                catch
                {
                    oDlgParams = null;
                }

                if (oDlgParams is not null)
                {
                    var oDlgDynObj = new DynamicObject();
                    DynamicObjectTools.gbInit(oDlgDynObj, XmlFunctions.gsXmlConvertFromDialog(oDlgParams.xml));

                    var rsVersand = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdShipmentCarrierTemplates", "ShipmentCarrierTemplate=" + oUpdate.sRecordID.gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The update expression is built against the current template row. The branch
                    // below treats an empty result as nothing to update.
                    DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDlgDynObj, rsVersand, "", ref sUpdate);

                    if (rsVersand.RecordCount > 0 && sUpdate.bIsNotNullOrEmpty())
                    {
                        //Update dlgparams
                        DataMethods2.glDBExecute(oClientInfo, "UPDATE tdShipmentCarrierTemplates SET " + sUpdate + " WHERE ShipmentCarrierTemplate = " + oUpdate.sRecordID.gs2Sql());
                    }
                    else
                    {
                        // The else branch is reached both when the row is missing and when it
                        // exists with an empty update expression. This check keeps the second case
                        // from inserting a second row with the same key.
                        if (!DataMethods.gbDBExists(oClientInfo, "*", "tdShipmentCarrierTemplates",
                                "ShipmentCarrierTemplate=" + oUpdate.sRecordID.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {

                            DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDlgDynObj, rsVersand, "", ref sCols, ref sValues);
                            try
                            {
                                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdShipmentCarrierTemplates(" + sCols + ") VALUES (" + sValues + ")");

                                rsVersand = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdShipmentCarrierTemplatesAddServices", "ShipmentCarrierTemplate=" + oUpdate.sCopySourceID.gs2Sql(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                if (rsVersand.RecordCount > 0)
                                {
                                    // Each additional-service row of the copy source is
                                    // duplicated. Its ShipmentCarrierTemplate is replaced by the
                                    // dialog's ShipmentCarrierTemplate property, whose default is
                                    // an empty string, not by sRecordID.
                                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdShipmentCarrierTemplatesAddServices(ShipcloudCarrierName, ShipcloudAddServiceName, Message,ContactInfo, HandlingOption, MinAge, Language, ShipmentCarrierTemplate) " +
                                                                            "SELECT ShipcloudCarrierName,ShipcloudAddServiceName,Message,ContactInfo,HandlingOption,MinAge,Language," + oDlgDynObj.get_sProp("ShipmentCarrierTemplate", "").gs2Sql()+" " +
                                                                            "FROM tdShipmentCarrierTemplatesAddServices WHERE ShipmentCarrierTemplate="+oUpdate.sCopySourceID.gs2Sql());
                                }

                            }
                            catch
                            {
                                // Any exception from the insert or the service copy lands here and
                                // ends the whole save.
                                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Speichern des Templates fehlgeschlagen"));
                                return false;
                            }

                        }
                    }
                }

                // Advancing is required for the loop to end, and pages without dialog parameters
                // also reach this step.
                rsPages.MoveNext();
            }

            return true;
        }
    }
  
}
