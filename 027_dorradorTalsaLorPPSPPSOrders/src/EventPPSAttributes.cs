using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.PPS.PPSOrders {
    /// <summary>
    /// Publishes menu edition flags. The HidePPS and ShowAOP placeholders in the event parameters
    /// are rewritten to the PPS or DBG edition.
    /// </summary>
    public class EventPPSAttributes : dorrador.Sys.Main.ISysEvents
    {

        #region dorrador-ObjectInterface

        #region ISysEventsMembers

        /// <param name="oClientInfo">Informationen zur Benutzersitzung und Datenbankverbindung.</param>
        /// <param name="sPublisher">Angabe des Publishers.</param>
        /// <param name="sEventName">Name des auslösenden Ereignisses.</param>
        /// <param name="sParams">Zusätzliche Infos.</param>
        /// <param name="bError">Fehler.</param>
        /// <param name="sMsg">Fehlernachricht.</param>
        public void OnAfter(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
            // This document is never used in this method.
            XmlDocument oXMLDocument = new XmlDocument();
            Boolean bHidePPS;
            Boolean bShowAops;           

            // Any failure is swallowed. sMsg then keeps its incoming value and bError is left
            // unchanged.
            try
            {
                // PPS ausblenden
                bHidePPS = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdPPSGeneralProperties", "PropertyName='HideOldPPS'", false);
                // The old PPS is also hidden when no production orders exist, even if HideOldPPS
                // is off.
                if (!bHidePPS)
                    bHidePPS = !DataMethods.gbDBExists(oClientInfo, "ProductionOrderID", "tdProductionOrders");

                // AOPs anzeigen
                bShowAops = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdPPSGeneralProperties", "PropertyName='ShowAOP'", false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // AOPs are shown if ShowAOP is set in the live data source or UsePPSOrders is set
                // in the default source.
                if (!bShowAops)
                    bShowAops = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue", "tdPPSGeneralProperties", "PropertyName='UsePPSOrders'", false);
                // Attribute setzen
                if (bShowAops)
                    sParams = StringFunctions.Replace(sParams, "<EDITION>ShowAOP</EDITION>", "<EDITION>PPS</EDITION>", true);
                else
                    sParams = StringFunctions.Replace(sParams, "<EDITION>ShowAOP</EDITION>", "<EDITION>DBG</EDITION>", true);
                // PPS ausblenden: Attribute setzen
                if (bHidePPS)
                    sParams = StringFunctions.Replace(sParams, "<EDITION>HidePPS</EDITION>", "<EDITION>PPS</EDITION>", true);
                else
                    sParams = StringFunctions.Replace(sParams, "<EDITION>HidePPS</EDITION>", "<EDITION>DBG</EDITION>", true);
                // The rewritten parameters are returned through sMsg, because sParams is passed by
                // value and changes to it are not seen by the caller.
                sMsg = sParams;
            }
            catch
            {
            }
        }

        /// <param name="oClientInfo">Informationen zur Benutzersitzung und Datenbankverbindung.</param>
        /// <param name="sPublisher">Angabe des Publishers.</param>
        /// <param name="sEventName">Name des auslösenden Ereignisses.</param>
        /// <param name="sParams">Zusätzliche Infos.</param>
        /// <param name="bCancel">Auslösendes Ereignis wird bei Rückgabe = "false" abgebrochen.</param>
        /// <param name="sMsg">Fehlernachricht.</param>
        public void OnBefore(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            
        }

        /// <param name="oClientInfo">Informationen zur Benutzersitzung und Datenbankverbindung.</param>
        /// <param name="sPublisher">Angabe des Publishers.</param>
        /// <param name="sEventName">Name des auslösenden Ereignisses.</param>
        /// <param name="sParams">Zusätzliche Infos.</param>
        /// <param name="sMsg">Informationsnachricht.</param>
        public void OnInfo(dorrador.Sys.Data.ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
            
        }

        #endregion ISysEventsMembers
        #endregion dorrador-ObjectInterface
    }
}
