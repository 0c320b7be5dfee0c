/*
 * Saves the values of a PPS order configuration dialog into tdPPSOrderConfigTemplateValues, with
 * one row per record ID and property name. It converts the dialog XML and loads the new values. It
 * then reads the pages registered for BasePPSOrderConfigTemplates in tsBaseEditPages. For each
 * page that has a DlgParams node, every child element becomes a property row, which is deleted,
 * updated or inserted depending on its value and on whether the row already exists.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.PPS.PPSOrders {
    public class BasePPSConfigUpdate : dorrador.TalsaLor.Base.Updates.wfIBaseUpdate.IBaseUpdate
    {

        #region dorrador-UpdateProtected
        
        /// <summary>
        /// Returns false only when the new values cannot be parsed as XML. A configuration with no
        /// registered pages, or pages without matching nodes, still counts as success.
        /// </summary>
        public bool gbBaseUpdate(dorrador.Sys.Data.ClientInfo oClientInfo, dorrador.TalsaLor.Base.Updates.wfIBaseUpdate.BaseUpdateInfo oUpdate)
        {        
            string sXmlOrigValues;
            string sXmlNewValues;
            Recordset oRS;
            string sPropertyName;
            string sPropertyValue;
            string sSQL;
            XmlNode oValues;
            XmlDocument oXmlDocument = new XmlDocument();
            
            // Konvertieren ins alte Format
            sXmlOrigValues = oUpdate.sXmlOrigValues;
            sXmlNewValues = oUpdate.sXmlNewValues;
            sXmlOrigValues = dorrador.Sys.Xml.XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlOrigValues);
            sXmlNewValues = dorrador.Sys.Xml.XmlFunctions.gsXmlConvertFromDialog(oUpdate.sXmlNewValues);
            // Daten loaden
            if (!oXmlDocument.loadXML(sXmlNewValues))
            {
                // The translated message is queued on the client's error list so the caller can
                // report it, and nothing is written to the database.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Formulardaten konnten nicht geladen werden"));
                return false;
            }
            // Einstellungen lesen
            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsBaseEditPages", "BaseEditName=" + DataTools.gsStr2Sql("BasePPSOrderConfigTemplates"), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            // No registered pages means there is nothing to save, which is not an error.
            if (oRS.EOF)
                return true;
           // Alle Pages durchlaufen
            while (!oRS.EOF)
            {
                try 
	            {	        
                    // The node path is built from the page index, so PageIndex 2 gives
                    // "//XmlMasterPage2/DlgParams". Any exception here is treated the same as a
                    // missing node, and that page is skipped.
                    oValues = oXmlDocument.selectSingleNode("//XmlMasterPage" + oRS["PageIndex"].lValue.ToString() + "/DlgParams");
	            }
	            catch
	            {
		            oValues = null;
	            }
                // Werte einstellen
                if (oValues != null)
                {
                    // Alle Werte einzeln durchlaufen
                    foreach (XmlNode oXmlNode in oValues.childNodes())
                    {
                        sPropertyName = oXmlNode.nodeName;
                        sPropertyValue = oXmlNode.text;
                        // A value of "NO" in any letter case, or an empty value, removes the
                        // stored row. A cleared or unchecked field therefore leaves no value
                        // behind instead of storing an empty one.
                        if (sPropertyValue.ToUpper() == "NO" || sPropertyValue.bIsNullOrEmpty()) // Nicht vorhanden => Löschen
                            DataMethods2.glDBDelete(oClientInfo, "tdPPSOrderConfigTemplateValues",
                                "PPSOrderConfigID=" + DataTypeFunctions.glCInt(oUpdate.sRecordID).ToString() + 
                                " AND PropertyName=" + DataTools.gsStr2Sql(sPropertyName));
                        else if (DataMethods.gbDBExists(oClientInfo, "*", "tdPPSOrderConfigTemplateValues", 
                            "PPSOrderConfigID=" + DataTypeFunctions.glCInt(oUpdate.sRecordID).ToString() +
                            " AND PropertyName=" + DataTools.gsStr2Sql(sPropertyName)))
                            DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderConfigTemplateValues", "PropertyValue=" + DataTools.gsStr2Sql(sPropertyValue),
                                "PPSOrderConfigID=" + DataTypeFunctions.glCInt(oUpdate.sRecordID).ToString() +
                                " AND PropertyName=" + DataTools.gsStr2Sql(sPropertyName));
                        else
                        {
                            // The record ID is inserted as an integer, while the name and value
                            // are quoted through gsStr2Sql before replacing the $n$ placeholders.
                            sSQL = "INSERT INTO tdPPSOrderConfigTemplateValues(PPSOrderConfigID,PropertyName,PropertyValue)VALUES($1$,$2$,$3$)";
                            sSQL = StringFunctions.Replace(sSQL, "$1$", DataTypeFunctions.glCInt(oUpdate.sRecordID), true);
                            sSQL = StringFunctions.Replace(sSQL, "$2$", DataTools.gsStr2Sql(sPropertyName), true);
                            sSQL = StringFunctions.Replace(sSQL, "$3$", DataTools.gsStr2Sql(sPropertyValue), true);
                            DataMethods2.glDBExecute(oClientInfo, sSQL);
                        }                                                           
                    }
                }
                // Without this advance the loop would never reach EOF.
                oRS.MoveNext();
            }            
            return true;
        }

        #endregion dorrador-UpdateProtected
    }
}
