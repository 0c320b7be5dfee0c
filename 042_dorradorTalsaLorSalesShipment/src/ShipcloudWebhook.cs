/*
 * Receives shipcloud webhook calls, keeps the stored tracking status in step with them, and
 * registers such webhooks. gbHandleShipcloudWebHook decrypts a parameter naming the client
 * database, logs in, reads the event and drops it if its id was already logged. It then logs the
 * event, fetches the shipment from the shipcloud API, replaces the cached tracking rows for its
 * tracking number and marks the newest as current. mbIsShipcloudApiUrl checks the event's shipment
 * path before that request. bRegisterShipcloudWebhook subscribes a URL to shipment tracking
 * events.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Newtonsoft;
using Newtonsoft.Json;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipcloudWebhook
    {
        /// <summary>
        /// Returns true only when the event was processed to the end. sParam must decrypt to "DB="
        /// followed by the database name; anything else is rejected before login. Once the body has
        /// been read, every exit, including exceptions, logs the session off.
        /// </summary>
        public static bool gbHandleShipcloudWebHook(string sParam, string sAppName, HttpRequest oRequest)
        {
            // The login always uses division 1.
            int lDivisionNr = 1;
            string sURL = "";
            string sJsonRequest = "";
            string sTrackingNumber = "";
            string sDataBase = XmlFunctions.gsXMLDecrypt(sParam, ShipcloudService.sKey, true);

            if (sDataBase.gsLeft(3) != "DB=")
            {
                return false;
            }

            // Strips the prefix, so "DB=Shop1" gives "Shop1".
            sDataBase = sDataBase.Replace("DB=", "");
            ClientInfo oClientInfo = moGetClientInfo(sDataBase, lDivisionNr, sAppName);

            if (oClientInfo == null) return false;

            //Log request Body/JSON
            try
            {
                // An empty request body ends processing before anything is parsed.
                if (oRequest.InputStream.Length < 1)return false;
                StreamReader sr = new StreamReader(oRequest.InputStream);

                ShipcloudWebhookType oRequestType = new ShipcloudWebhookType();
                sJsonRequest = sr.ReadToEnd();
                oRequestType = JsonConvert.DeserializeObject<ShipcloudWebhookType>(sJsonRequest);
                // An event without a data part has no shipment to read, so it is dropped.
                if (oRequestType.oWebhookData == null)
                {
                    ClientLogin.gbLogoff(oClientInfo.sClientID, oClientInfo.sAppName);
                    return false;
                }

                // An event id already in the webhook log means the event was seen before, for
                // example when two registered webhooks point here; it is dropped with false.
                string sShipcloudID = DataMethods.gsGetDBValue(oClientInfo, "ShipcloudID", "tdShipmentCarrierShipcloudWebhookLog", "ShipcloudID=" + oRequestType.sID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (sShipcloudID.bIsNotNullOrEmpty())
                {
                    oClientInfo.LogSysEvent(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Shipcloud Event bereits protokolliert! Ist mehr als ein Webhook aktiv?"));
                    ClientLogin.gbLogoff(oClientInfo.sClientID, oClientInfo.sAppName);
                    return false;
                }

                // The event is logged before the shipment is read, so a repeat delivery is caught
                // by the check above even if the processing below fails.
                if (!Tools.bWriteShipcloudWebhookLog(oClientInfo, oRequestType))
                {
                    oClientInfo.LogSysEvent(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Webhook Logeintrag fehlgeschlagen"));
                    ClientLogin.gbLogoff(oClientInfo.sClientID, oClientInfo.sAppName);
                    return false;
                }

                //Read shipment status information from shipcloud
                sURL = ("https://api.shipcloud.io" + oRequestType.oWebhookData.sShipmentURL);
                if (!mbIsShipcloudApiUrl(oRequestType.oWebhookData.sShipmentURL, sURL))
                {
                    oClientInfo.LogSysEvent(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Ungültige shipcloud Sendungs-URL im Webhook"));
                    ClientLogin.gbLogoff(oClientInfo.sClientID, oClientInfo.sAppName);
                    return false;
                }
                // The GET response carries the tracking number, carrier, service, and the packages
                // with their tracking events.
                string sShipmentResponse = ShipcloudService.sGetShipcloudResponse(oClientInfo, "", sURL, "GET", "");
                ShipcloudTrackingEvent oTrackingStatus = new ShipcloudTrackingEvent();
                ShipcloudReadShipmentResponseType oShipcloudReadShipmentResponseType = new ShipcloudReadShipmentResponseType();
                oShipcloudReadShipmentResponseType = JsonConvert.DeserializeObject<ShipcloudReadShipmentResponseType>(sShipmentResponse);
                sTrackingNumber = oShipcloudReadShipmentResponseType.sShipmentTrackingnumber;

                //Clear Cache for current TrackingNumber
                DataMethods2.glDBExecuteNoTrans(oClientInfo, "DELETE FROM tdShipmentCarrierTracking where (ShipmentCarrier= 'shipcloud' AND TrackingNumber=" + DataTools.gsStr2Sql(sTrackingNumber) + ") ", PublicEnums.wfEnumDataSources.wfDataSourceClient);
             

                // Cached rows for this tracking number were deleted just before, so the events
                // saved here replace them instead of adding to them. After each package, the row
                // with the latest StatusDate gets CurrentStatus=1 (row_number 1 when ordered by
                // StatusDate descending); of events at 08:12 and 16:55, the 16:55 row is marked.
                foreach (ShipcloudPackageReadTracking oShipcloudPackageReadTracking in oShipcloudReadShipmentResponseType.oShipcloudPackages)
                {
                    foreach (ShipcloudTrackingEvent oTrackingEvent in oShipcloudPackageReadTracking.oTrackingEvents)
                    {
                        // Carrier and service are joined by a space, as in "dhl standard".
                        ShipcloudService.mSaveTrackingStatus(oClientInfo, oTrackingEvent, sTrackingNumber, oShipcloudReadShipmentResponseType.sShipmentCarrier + " " + oShipcloudReadShipmentResponseType.sShipmentService);
                    }

                    
                    //status update
                    DataMethods2.glDBUpdate(oClientInfo, "tdShipmentCarrierTracking", "CurrentStatus=1", "(SELECT ShipmentCarrier,Trackingnumber,StatusInfo,StatusDate,CurrentStatus,row_number() over(partition by TrackingNumber,ShipmentCarrier order by StatusDate desc) as StatusDateOrder from tdShipmentCarrierTracking where shipmentcarrier = 'shipcloud' and Trackingnumber = " + sTrackingNumber.gs2Sql() + ") as c ",  "c.StatusDateOrder=1 and c.TrackingNumber=tdShipmentCarrierTracking.TrackingNumber and tdShipmentCarrierTracking.ShipmentCarrier = 'shipcloud' and c.StatusDate = tdShipmentCarrierTracking.StatusDate AND c.StatusInfo = tdShipmentCarrierTracking.StatusInfo") ;
            
                }
                // The successful update is logged with the tracking number, then the session is
                // logged off.
                Tools.bWriteCarrierLog(oClientInfo, "", dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "shipcloud Webhook TrackingStatus Update"), "", "shipcloud", false, sTrackingNumber, "", "", "");
                ClientLogin.gbLogoff(oClientInfo.sClientID, oClientInfo.sAppName);

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from reading, parsing or the database steps is logged together
                // with the tracking number known so far, which is empty if the shipment was never
                // read.
                oClientInfo.LogSysEvent(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim verarbeiten der shipcloud Trackingnummer: " + sTrackingNumber + " ,ErrorMsg: " + ex.Message));
                ClientLogin.gbLogoff(oClientInfo.sClientID, oClientInfo.sAppName);
                return false;
            }
        }

        /// <summary>
        /// Registers a shipcloud webhook 
        /// </summary>
        public static bool bRegisterShipcloudWebhook(ClientInfo oClientInfo, string sWebhookURL)
        {

            // Subscribes sWebhookURL to all shipment.tracking event types through the wildcard and
            // returns true only when shipcloud answers with a webhook id. Failures, including a
            // missing id, are added translated to oClientInfo.oErrors and give false.
            try
            {
                string sJsonRequest = "";
                string sJsonResponse = "";
                CreateWebhookResponseType oWebhookResponseType = new CreateWebhookResponseType();
                CreateWebhookType oWebhookType = new CreateWebhookType();
                
                oWebhookType.sWebhookURL = sWebhookURL;
                oWebhookType.sWebhookEventTypes = new string[1];
                oWebhookType.sWebhookEventTypes[0] = "shipment.tracking.*";
                
                sJsonRequest = JsonConvert.SerializeObject(oWebhookType);

                sJsonResponse = ShipcloudService.sGetShipcloudResponse(oClientInfo, "", "https://api.shipcloud.io/v1/webhooks", "POST", sJsonRequest);
                oWebhookResponseType = JsonConvert.DeserializeObject<CreateWebhookResponseType>(sJsonResponse);
                
                if (oWebhookResponseType.sWebhookID.bIsNotNullOrEmpty())
                {
                    return true;
                }
                else
                {
                    throw new Exception("Unknown Exception, no valid shipcloud response");
                }

            }
            catch (Exception ex)
            {
                oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Returns a fixed sample shipment JSON with single-quoted strings, shaped like the
        /// read-shipment response with packages and tracking events.
        /// </summary>
        private static string msGetResponseExample()
        {
            string example = "{\r\n  'carrier': 'dhl',\r\n  'carrier_tracking_no': '84168117830018',\r\n  'created_at': '2013-04-16T10:43:04Z',\r\n  'from': {\r\n    'company': 'Musterfirma',\r\n    'first_name': 'Hans',\r\n    'last_name': 'Meier',\r\n    'care_of': null,\r\n    'street': 'Musterstraße',\r\n    'street_no': '22',\r\n    'city': 'Musterstadt',\r\n    'zip_code': '12345',\r\n    'state': null,\r\n    'country': 'DE'\r\n  },\r\n  'id': '3a186c51d4281acbecf5ed38805b1db92a9d668b',\r\n  'label_url': 'https://shipping-labels.shipcloud.io/shipments/01370b4d/199f803bf8/label/shipping_label_199f803bf8.pdf',\r\n  'notification_email': 'receiver@notification.com',\r\n  'packages': [\r\n    {\r\n      'id': '3af8f7e5af196e1950deebd389a87406e1e5bb80',\r\n      'weight': 1.5,\r\n      'length': 10.0,\r\n      'width': 6.0,\r\n      'height': 8.0,\r\n      'tracking_events': [\r\n        {\r\n          'timestamp': '2013-05-26T16:55:24+02:00',\r\n          'location': 'Hamburg, Deutschland',\r\n          'status': 'delivered',\r\n          'details': 'Die Sendung wurde erfolgreich zugestellt.'\r\n        },\r\n        {\r\n          'timestamp': '2013-05-26T08:12:12+02:00',\r\n          'location': 'Hamburg, Deutschland',\r\n          'status': 'out_for_delivery',\r\n          'details': 'Die Sendung wurde in das Zustellfahrzeug geladen.'\r\n        },\r\n        {\r\n          'timestamp': '2013-05-25T11:46:34+02:00',\r\n          'location': 'Hamburg, Deutschland',\r\n          'status': 'transit',\r\n          'details': 'Die Sendung wurde im Start-Paketzentrum bearbeitet.'\r\n        }\r\n      ]\r\n    }\r\n  ],\r\n  'price': 3.4,\r\n  'reference_number': 'ref123456',\r\n  'service': 'standard',\r\n  'shipper_notification_email': 'shipper@notification.com',\r\n  'to': {\r\n    'company': 'Receiver Inc.',\r\n    'first_name': 'Max',\r\n    'last_name': 'Mustermann',\r\n    'street': 'Beispielstrasse',\r\n    'street_no': '42',\r\n    'city': 'Hamburg',\r\n    'zip_code': '22100',\r\n    'state': null,\r\n    'country': 'DE'\r\n  },\r\n  'tracking_url': 'https://track.shipcloud.io/3a186c51d4'\r\n}";
            return example;
        }

        private static bool mbIsShipcloudApiUrl(string sShipmentPath, string sURL)
        {
            if (string.IsNullOrEmpty(sShipmentPath) || !sShipmentPath.StartsWith("/")) return false;

            Uri oBaseUri = new Uri("https://api.shipcloud.io");
            Uri oShipmentUri;
            if (!Uri.TryCreate(sURL, UriKind.Absolute, out oShipmentUri)) return false;

            return oShipmentUri.Scheme == oBaseUri.Scheme
                && oShipmentUri.Port == oBaseUri.Port
                && string.IsNullOrEmpty(oShipmentUri.UserInfo)
                && string.Equals(oShipmentUri.Host, oBaseUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Logs in with a fixed web shop user for the given database and application, dated today.
        /// Returns null when login fails; otherwise returns the ClientInfo with sAppName set to the
        /// caller's value.
        /// </summary>
        private static ClientInfo moGetClientInfo(string sDataBaseName, int lDivisionNr, string sAppName)
        {
            ClientInfo oClientInfo = dorrador.Sys.Main.Tools.goLoginUser("WebShop", "web", sDataBaseName, sAppName, lDivisionNr, System.DateTime.Today);
            if (oClientInfo == null) return null;

            oClientInfo.sAppName = sAppName;
            return oClientInfo;
        }
    }
}
