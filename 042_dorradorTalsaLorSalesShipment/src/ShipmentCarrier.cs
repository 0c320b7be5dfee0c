/*
 * Connects sales orders to shipping carriers by keyword: it encrypts login and webhook values for
 * use in service URLs, refreshes the shipcloud lookup tables from the service's carrier list, and
 * dispatches shipment creation or DPD tracking updates. bCreateShipment first raises a
 * before-event that subscribers can use to cancel the call or to mark the shipment as already
 * done. Only then does it switch on the carrier name. Problems are reported through
 * oClientInfo.oErrors, through the carrier error log, or both, and callers see them as a false
 * return.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipmentCarrier
    {
        /// <summary>
        /// Verschlüsselt den Login-Teil für die DPD-RestAPI
        /// Ersetzt im verschlüsselten String die Teile &lt;wfXml&gt; und &lt;/wfXml&gt; 
        /// so dass der Login-Teil in die Restservice-URL eingebaut werden kann
        /// 
        /// Rückgabe: Ver- und überarbeiteter XML-String
        /// </summary>
        public static string bEncrytDPDLogin(ClientInfo oClientInfo, string sPassword)
        {
            string sEncrytedLogin = "";

            // The encrypted text carries wfXML wrapper tags; both are removed next so only the
            // inner value is placed in the REST URL.
            sEncrytedLogin = XmlFunctions.gsXMLEncrypt(sPassword, DPDLogin.sKey);
            sEncrytedLogin = StringFunctions.Replace(sEncrytedLogin, "</wfXML>", "", true);
            sEncrytedLogin = StringFunctions.Replace(sEncrytedLogin, "<wfXML>", "" , true);                 
            return sEncrytedLogin;
        }

        /// <summary>
        /// Verschlüsselt den in die URI eingesetzen Login-Teil für shipcloud.io
        /// </summary>
        public static string bEncryptShipcloudLogin(ClientInfo oClientInfo, string sAPIKey)
        {
            string sEncryptedAPIKey = "";
            // The API key is Base64-encoded before encryption; ASCII encoding turns any non-ASCII
            // character into '?' first.
            byte[] bEncryptStringBytes = System.Text.Encoding.ASCII.GetBytes(sAPIKey);
            sEncryptedAPIKey = Convert.ToBase64String(bEncryptStringBytes);
            sEncryptedAPIKey = XmlFunctions.gsXMLEncrypt(sEncryptedAPIKey, ShipcloudService.sKey);
            sEncryptedAPIKey = StringFunctions.Replace(sEncryptedAPIKey, "</wfXML>", "", true);
            sEncryptedAPIKey = StringFunctions.Replace(sEncryptedAPIKey, "<wfXML>", "", true);
            return sEncryptedAPIKey;
        }

        /// <summary>
        /// Verschlüsselt den in die URI eingesetzen Webhook-Parameter als "DB=" + Parameter.
        /// </summary>
        public static string bEncryptShipcloudWebhookDB(string sWebhookParam)
        {
            string sEncryptedWebhookDBID = "";
            // Unlike the login helpers, this passes false as third argument and strips no tags, so
            // the encryption result is returned unchanged.
            sEncryptedWebhookDBID = XmlFunctions.gsXMLEncrypt("DB="+ sWebhookParam, ShipcloudService.sKey, false);
            return sEncryptedWebhookDBID;
        }
        
        /// <summary>
        /// Importiert die Versanddienste von shipcloud.io
        /// </summary>
        public static bool bImportShipcloudServices(ClientInfo oClientInfo)
        {
            try
            {
                string sResponse = "";
                // The response is expected to be a JSON array of carriers matching
                // ShipcloudCarrier.
                sResponse = ShipcloudService.sGetShipcloudResponse(oClientInfo);                
                List<ShipcloudCarrier> lShipmentCarrierShipcloud = JsonConvert.DeserializeObject<List<ShipcloudCarrier>>(sResponse);

                // A null or empty list returns false before any table is touched, so existing
                // lookup rows keep their current state.
                if (lShipmentCarrierShipcloud != null && lShipmentCarrierShipcloud.Count > 0)
                {
                    //Bereinige die Shipcloud-Nachschlage-Tabellen, so dass implizit alle Datensätze,
                    //die nicht mehr in der Antwort von Shipcloud enthalten sind 
                    // deaktiviert werden
                    DataMethods2.glDBUpdate(oClientInfo, "tdShipmentCarrierShipCloud", "IsExpired=1", "");
                    DataMethods2.glDBUpdate(oClientInfo, "tdShipmentCarrierShipcloudAddServices", "IsExpired=1", "");
                    DataMethods2.glDBUpdate(oClientInfo, "tdShipmentCarrierShipcloudLabelFormats", "IsExpired=1", "");
                    DataMethods2.glDBUpdate(oClientInfo, "tdShipmentCarrierShipcloudPackageTypes", "IsExpired=1", "");
                    DataMethods2.glDBUpdate(oClientInfo, "tdShipmentCarrierShipcloudServiceTypes", "IsExpired=1", "");

                    // The carriers are added only after all five tables were flagged expired;
                    // reversing this order would expire the freshly imported rows too.
                    foreach (var shipmentcarrier in lShipmentCarrierShipcloud)
                    {
                        ShipcloudService.mAddShipCloudCarrier(oClientInfo, shipmentcarrier);
                    }                    
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, from the request, deserialization or the table updates, ends the
                // import with a translated error message and false.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                return false;
            }           
        }

        /// <summary>
        /// Übergibt die Aufträge an den Versanddienstleister (DPD, shipcloud) 
        /// bzw. aktualisiert bei DPD den Trackingstatus der übergebenen Trackingnummer.
        /// 
        /// Rückgabe: false bei Abbruch, Fehler oder nicht unterstütztem Versanddienstleister
        /// </summary>
        public static bool bCreateShipment(ClientInfo oClientInfo, string sShippingCarrier, string sItemID, bool bTrackingNumber = false)
        {
            // The call arguments are packed into a DynamicObject so before-event subscribers can
            // read them and set ShippingDone.
            DynamicObject oParams = new DynamicObject();
            oParams.set_Prop("ShippingCarrier", sShippingCarrier);
            oParams.set_Prop("ItemID", sItemID);
            oParams.set_Prop("TrackingNumber", bTrackingNumber);

            // A subscriber that vetoes the event stops the shipment with false and no carrier
            // call.
            if (!SysEvents.gbRaiseBeforeEventObject(
                oClientInfo,
                "ShipmentCarrier",
                "CreateShipment",
                "",
                oParams))
            {
                return false;
            }

            // ShippingDone set to true by a subscriber means the shipment was handled elsewhere,
            // so true is returned with no carrier call.
            if(oParams.get_bProp("ShippingDone")==true)
            {
                return true;
            }

            switch (sShippingCarrier)
            {
                case "DPD":
                    if (!bTrackingNumber)
                    {
                        // In send mode sItemID may be a comma-joined order list from a batch; the
                        // storeOrders result is not evaluated.
                        ShipmentService oShippingService = new ShipmentService();
                        string sResult = oShippingService.storeOrders(oClientInfo, sItemID);
                        break;
                    }
                    else
                    {
                        // In tracking mode sItemID is a single tracking number, as passed by the
                        // timer service.
                        DPDTrackingData oTrackingService = new DPDTrackingData();                     
                        string sTrackingResult = oTrackingService.sGetTrackingData(oClientInfo, sItemID);
                        switch (sTrackingResult)
                        {
                            // Only the exact text "OK;" counts as success; AuthError gets its own
                            // log text, and every other result is logged with the tracking number
                            // and the raw result.
                            case "OK;":
                                break;
                            case "AuthError":
                                Tools.bWriteCarrierErrorLog(oClientInfo, "0", Dictionary.gsTranslate(oClientInfo, "DPD Authenfizierung fehlgeschlagen"), "", "DPD");
                                break;
                            default:
                                Tools.bWriteCarrierErrorLog(oClientInfo, "0", Dictionary.gsTranslate(oClientInfo, "Unerwarteter Abbruch des Statusupdates für Trackingnummer: " + sItemID+ Environment.NewLine + "Result: "+ sTrackingResult), "", "DPD");
                                break;
                        }
                    }
                    break;                   
                case "shipcloud":
                    // In tracking mode shipcloud does nothing and the method returns true.
                    if (!bTrackingNumber)
                    {
                        try
                        {                            
                            ShipcloudShipments.mCreateShipment(oClientInfo, sItemID);
                        }
                        catch (IndexOutOfRangeException)
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Eine Verpackung konnte nicht ermittelt werden"));
                            Tools.bWriteCarrierErrorLog(oClientInfo, sItemID, Dictionary.gsTranslate(oClientInfo, "Eine Verpackung konnte nicht ermittelt werden"), "", "shipcloud");
                            return false;
                        }
                        catch (Exception e)
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler bei der Übertragung an shipcloud: " + e.Message));
                            Tools.bWriteCarrierErrorLog(oClientInfo, sItemID, Dictionary.gsTranslate(oClientInfo, "Unerwarteter Fehler bei Übertragung an shipcloud: "+ e.Message) , "", "shipcloud");                        
                            return false;
                        }
                    }
                    break;
                // DHL and UPS return false without any log entry, while unknown names are logged.
                case "DHL":
                    return false;
                case "UPS":
                    return false;
                default:
                    // The unknown carrier name is passed through gs2Sql both in the message and as
                    // the log's carrier value.
                    Tools.bWriteCarrierErrorLog(oClientInfo, sItemID, Dictionary.gsTranslate(oClientInfo, "Unbekannter Versanddienstleister: "+ sShippingCarrier.gs2Sql()), "", sShippingCarrier.gs2Sql());
                    return false;
            }
       
            return true;
        }        
    }
}
