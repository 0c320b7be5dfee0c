/*
 * Calls the shipcloud REST API and stores what it returns in the client database.
 * sGetShipcloudResponse builds an authenticated JSON HttpWebRequest, filling in the stored token,
 * the carriers endpoint and GET when the caller leaves them empty, and gsGetResponseString turns
 * the reply, or an HTTP error body, into a string or an exception. mAddShipCloudCarrier takes a
 * carrier object and upserts the carrier and its package types, services, add-on services and
 * label formats into the tdShipmentCarrierShipcloud tables, reactivating rows that already exist
 * by clearing IsExpired. mSaveTrackingStatus records one tracking event unless the same status
 * text is already stored for that tracking number. The classes at the end are the JSON shapes for
 * label formats and shipment quotes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.IO;
using System.Net;
using Newtonsoft.Json;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using dorrador.Sys.Document;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    internal static class ShipcloudService
    {
        /// <summary>
        /// Key passed to XmlFunctions.gsXMLDecrypt to decrypt the stored auth token before it goes
        /// into the Authorization header.
        /// </summary>
        internal static string sKey = "dorradorShipmentCarriers";

        #region Shipcloud : General functions
        /// <summary>
        /// Passes empty strings for everything, so the full overload falls back to the stored
        /// token, the carriers endpoint and GET, and returns that list as raw JSON.
        /// </summary>
        internal static string sGetShipcloudResponse(ClientInfo oClientInfo)
        {
            return sGetShipcloudResponse(oClientInfo, "", "", "", "");
        }

        /// <summary>
        /// Each empty argument is replaced by a default, so callers can override only the parts
        /// they need; the result is the response body text from gsGetResponseString, and HTTP
        /// errors surface as exceptions thrown there.
        /// </summary>
        internal static string sGetShipcloudResponse(ClientInfo oClientInfo, string sAPIKey, string sURL, string sMethod, string sContent)
        {
            if (sAPIKey.bIsNullOrEmpty())
            {
                // The token is read from the ShipmentCarrierAuthToken column of the
                // tdShipmentCarriers row whose ShipmentCarrier is shipcloud, in the client data
                // source; it is kept encrypted and is decrypted further down.
                sAPIKey = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrierAuthToken", "tdShipmentCarriers", "ShipmentCarrier='" + "shipcloud" + "'", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            if (sURL.bIsNullOrEmpty())
            {
                sURL = "https://api.shipcloud.io/v1/carriers";
            }
            if (sMethod.bIsNullOrEmpty())
            {
                sMethod = "GET";
            }

            var oRequest = WebRequest.Create(sURL) as HttpWebRequest;
            oRequest.PreAuthenticate = true;
            oRequest.Method = sMethod;
            // Timeout is in milliseconds, so a call that takes longer than 50 seconds fails with a
            // WebException.
            oRequest.Timeout = 50000;
            oRequest.ContentType = "application/json; charset=UTF-8";
            // The stored value is wrapped in a wfXML element and decrypted with sKey; the
            // decrypted text is sent as is after "Basic ", so it must already be in the form the
            // Basic scheme expects.
            oRequest.Headers.Add("Authorization", "Basic " + XmlFunctions.gsXMLDecrypt("<wfXML>" + sAPIKey + "</wfXML>", sKey));
            oRequest.Headers.Add("Affiliate-ID", "YOUR_AFFILIATE_ID");
            oRequest.Accept = "application/json";

            //Body als UTF8 byte array
            if (sMethod.Equals("POST"))
            {
                UTF8Encoding encoding = new UTF8Encoding();
                byte[] buffer = encoding.GetBytes(sContent);
                // The body has to be written and the stream closed before GetResponse is called in
                // gsGetResponseString, because that call completes the request.
                Stream dataStream = oRequest.GetRequestStream();
                dataStream.Write(buffer, 0, buffer.Length);
                dataStream.Close();
            }

            return gsGetResponseString(oRequest);
        }

        /// <summary>
        /// Returns the whole response body as a string, or null when the response has no stream.
        /// </summary>
        internal static string gsGetResponseString(HttpWebRequest oRequest)
        {
            try
            {
                var response = oRequest.GetResponse();
                if (response.GetResponseStream() == null)
                {
                    return null;
                }
                var sr = new StreamReader(response.GetResponseStream());
                var result = sr.ReadToEnd();

                sr.Close();
                response.Close();

                return result;
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    // Timeouts, DNS and connection failures have no response to read, so the
                    // original exception is rethrown unchanged.
                    throw;
                }

                var eResponse = (HttpWebResponse)ex.Response;
                var sr = new StreamReader(eResponse.GetResponseStream());
                var errorText = sr.ReadToEnd();

                // The error body becomes the message of a plain Exception, so callers see the
                // API's error text instead of the HTTP status.
                throw new Exception(errorText);
            }
        }
        #endregion

        #region Shipcloud : Carriers
        /// <summary>
        /// Upserts one carrier and its option lists, matching by name: an existing row is only
        /// updated to IsExpired=0, and a missing row is inserted with its name columns. The carrier
        /// description is written only on insert, so a changed display_name does not reach an
        /// existing row.
        /// </summary>
        internal static void mAddShipCloudCarrier(ClientInfo oClientInfo, ShipcloudCarrier oShipcloudCarrier)
        {
            string sCarrierName = oShipcloudCarrier.name;
            string sCarrierDesc = oShipcloudCarrier.display_name;
            string sSql = "";

            // Carrier
            var oParams = new QueryParams();
            oParams.AddParamString("ShipcloudCarrierName", sCarrierName);
            oParams.AddParamString("ShipcloudCarrierDesc", sCarrierDesc);

            // The existence check and the follow-up update or insert run as separate calls and
            // share the same parameter set.
            bool bExists = DataMethods.gbDBExistsPQ(oClientInfo, "ShipcloudCarrierName", "tdShipmentCarrierShipcloud",
                "ShipcloudCarrierName=@ShipcloudCarrierName", oParams);
            if (bExists)
            {
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdShipmentCarrierShipcloud", "IsExpired=0",
                    "ShipcloudCarrierName=@ShipcloudCarrierName", oParams);
            }
            else
            {
                sSql = "INSERT tdShipmentCarrierShipcloud" +
                    "(ShipcloudCarrierName,ShipcloudCarrierDesc)" +
                    "VALUES(@ShipcloudCarrierName,@ShipcloudCarrierDesc)";
                DataMethods2.glDBExecutePQ(oClientInfo, sSql, oParams);
            }

            // Package types
            if (oShipcloudCarrier.package_types != null)
            {
                foreach (string sPackageName in oShipcloudCarrier.package_types)
                {
                    sSql = "";
                    // A new parameter set is built for each entry so that the current name is
                    // bound along with the carrier name; if a name appears twice in the list, the
                    // second pass finds the row just inserted and only clears IsExpired.
                    oParams = new QueryParams();
                    oParams.AddParamString("ShipcloudCarrierName", sCarrierName);
                    oParams.AddParamString("ShipcloudPackageName", sPackageName);

                    bool bExists2 = DataMethods.gbDBExistsPQ(oClientInfo, "ShipcloudCarrierName", "tdShipmentCarrierShipcloudPackageTypes",
                        "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudPackageName=@ShipcloudPackageName", oParams);
                    if (bExists2)
                    {
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdShipmentCarrierShipcloudPackageTypes", "IsExpired=0",
                            "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudPackageName=@ShipcloudPackageName", oParams);
                    }
                    else
                    {
                        sSql = "INSERT tdShipmentCarrierShipcloudPackageTypes" +
                            "(ShipcloudCarrierName,ShipcloudPackageName)" +
                            "VALUES(@ShipcloudCarrierName,@ShipcloudPackageName)";
                        DataMethods2.glDBExecutePQ(oClientInfo, sSql, oParams);
                    }
                }

                // Additional services
                if (oShipcloudCarrier.services != null)
                {
                    // Same existence check, reactivate-or-insert pattern as package types, keyed
                    // by carrier name and service name in tdShipmentCarrierShipcloudServiceTypes.
                    foreach (string sServiceName in oShipcloudCarrier.services)
                    {
                        sSql = "";
                        oParams = new QueryParams();
                        oParams.AddParamString("ShipcloudCarrierName", sCarrierName);
                        oParams.AddParamString("ShipcloudServiceName", sServiceName);

                        bool bExists2 = DataMethods.gbDBExistsPQ(oClientInfo, "ShipcloudCarrierName", "tdShipmentCarrierShipcloudServiceTypes",
                            "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudServiceName=@ShipcloudServiceName", oParams);
                        if (bExists2)
                        {
                            DataMethods2.glDBUpdatePQ(oClientInfo, "tdShipmentCarrierShipcloudServiceTypes", "IsExpired=0",
                                "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudServiceName=@ShipcloudServiceName", oParams);
                        }
                        else
                        {
                            sSql = "INSERT tdShipmentCarrierShipcloudServiceTypes" +
                                "(ShipcloudCarrierName,ShipcloudServiceName)" +
                                "VALUES(@ShipcloudCarrierName,@ShipcloudServiceName)";
                            DataMethods2.glDBExecutePQ(oClientInfo, sSql, oParams);
                        }
                    }
                }

                // Additional addons
                if (oShipcloudCarrier.additional_services != null)
                {
                    // Add-on services follow the same pattern, keyed by carrier name and add-on
                    // name in tdShipmentCarrierShipcloudAddServices.
                    foreach (string sAddServicName in oShipcloudCarrier.additional_services)
                    {
                        oParams = new QueryParams();
                        oParams.AddParamString("ShipcloudCarrierName", sCarrierName);
                        oParams.AddParamString("ShipcloudAddServiceName", sAddServicName);
                        sSql = "";

                        bool bExists2 = DataMethods.gbDBExistsPQ(oClientInfo, "ShipcloudCarrierName", "tdShipmentCarrierShipcloudAddServices",
                            "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudAddServiceName=@ShipcloudAddServiceName", oParams);
                        if (bExists2)
                        {
                            DataMethods2.glDBUpdatePQ(oClientInfo, "tdShipmentCarrierShipcloudAddServices", "IsExpired=0",
                                "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudAddServiceName=@ShipcloudAddServiceName", oParams);
                        }
                        else
                        {
                            sSql = "INSERT tdShipmentCarrierShipcloudAddServices" +
                                "(ShipcloudCarrierName,ShipcloudAddServiceName)" +
                                "VALUES(@ShipcloudCarrierName,@ShipcloudAddServiceName)";
                            DataMethods2.glDBExecutePQ(oClientInfo, sSql, oParams);
                        }
                    }
                }

                // Label formats
                if (oShipcloudCarrier.label_formats != null)
                {
                    mAddLabelFormats(oClientInfo, sCarrierName, oShipcloudCarrier.label_formats);
                }
            }
        }
        #endregion

        #region Shipcloud : labels
        /// <summary>
        /// Walks every public property of ShipcloudLabelFormats by reflection, so a property added
        /// to that class is stored without changes here. The property name becomes
        /// ShipcloudLabelFormatName and each list entry becomes a details row; for example,
        /// standard = ["A5", "A6"] yields two rows, (carrier, "standard", "A5") and (carrier,
        /// "standard", "A6").
        /// </summary>
        private static void mAddLabelFormats(ClientInfo oClientInfo, string sCarrierName, ShipcloudLabelFormats label_formats)
        {
            foreach (PropertyInfo oProperty in label_formats.GetType().GetProperties())
            {
                var oList = oProperty.GetValue(label_formats, null) as IList;
                // Properties that are null, not lists, or empty are skipped, so formats the API
                // left out create no rows.
                if (oList != null && oList.Count > 0)
                {
                    foreach (string sFormatDetails in oList)
                    {
                        var oParams = new QueryParams();
                        oParams.AddParamString("ShipcloudCarrierName", sCarrierName);
                        oParams.AddParamString("ShipcloudLabelFormatName", oProperty.Name);
                        oParams.AddParamString("ShipcloudLabelFormatDetails", sFormatDetails);
                        string sSql = "";
                        // All three columns form the match key, so the same details text under two
                        // format names is stored twice.
                        bool bExists = DataMethods.gbDBExistsPQ(oClientInfo, "ShipcloudCarrierName", "tdShipmentCarrierShipcloudLabelFormats",
                            "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudLabelFormatName=@ShipcloudLabelFormatName and ShipcloudLabelFormatDetails=@ShipcloudLabelFormatDetails", oParams);
                        if (bExists)
                        {
                            DataMethods2.glDBUpdatePQ(oClientInfo, "tdShipmentCarrierShipcloudLabelFormats", "IsExpired=0",
                            "ShipcloudCarrierName=@ShipcloudCarrierName and ShipcloudLabelFormatName=@ShipcloudLabelFormatName and ShipcloudLabelFormatDetails=@ShipcloudLabelFormatDetails", oParams);
                        }
                        else
                        {
                            sSql = "INSERT tdShipmentCarrierShipcloudLabelFormats" +
                                "(ShipcloudCarrierName,ShipcloudLabelFormatName,ShipcloudLabelFormatDetails)" +
                                "VALUES(@ShipcloudCarrierName,@ShipcloudLabelFormatName,@ShipcloudLabelFormatDetails)";
                            DataMethods2.glDBExecutePQ(oClientInfo, sSql, oParams);
                        }
                    }
                }
            }
        }
        #endregion

        #region Shipcloud : Tracking
        /// <summary>
        /// Inserts one tracking event as a single batch of the form IF NOT EXISTS ... BEGIN INSERT
        /// ... END, with values quoted by DataTools instead of bound as parameters. The carrier is
        /// always "shipcloud" and CurrentStatus is always 0.
        /// </summary>
        internal static void mSaveTrackingStatus(ClientInfo oClientInfo, ShipcloudTrackingEvent oShipcloudTrackingEvent,
            string sTrackingNumber, string sShipmentInfo)
        {
            string sCarrier = "shipcloud";
            System.DateTime pTimeStamp = oShipcloudTrackingEvent.dtTimestamp;
            string sStatusInfo = oShipcloudTrackingEvent.sDetails;
            string sStatusLocation = oShipcloudTrackingEvent.sLocation;

            // The existence test matches carrier and tracking number exactly and compares
            // StatusInfo with LIKE, using the quoted details as the pattern, so an event whose
            // text is already stored for that shipment is not inserted again.
            string sSql = "IF NOT EXISTS (SELECT * from tdShipmentCarrierTracking where (ShipmentCarrier=" +
            DataTools.gsStr2Sql(sCarrier) + "  AND TrackingNumber=" + DataTools.gsStr2Sql(sTrackingNumber) + ") and StatusInfo like " +
            DataTools.gsStr2Sql(sStatusInfo) + ")";
            sSql += System.Environment.NewLine + "BEGIN" + System.Environment.NewLine;
            sSql += "Insert Into tdShipmentCarrierTracking (ShipmentCarrier,Trackingnumber,StatusInfo,StatusDate,StatusLocation,ShipmentInfo,CurrentStatus,InsertDate) VALUES ($1,$2,$3,$4,$5,$6,$7,$8)";
            // Placeholders $1 to $8 are replaced in order with the quoted values; the IF part
            // contains none, so only the VALUES list changes.
            sSql = StringFunctions.Replace(sSql, "$1", DataTools.gsStr2Sql(sCarrier), true);
            sSql = StringFunctions.Replace(sSql, "$2", DataTools.gsStr2Sql(sTrackingNumber), true);
            sSql = StringFunctions.Replace(sSql, "$3", DataTools.gsStr2Sql(sStatusInfo), true);
            sSql = StringFunctions.Replace(sSql, "$4", DataTools.gsDateTime2Sql(pTimeStamp), true);
            sSql = StringFunctions.Replace(sSql, "$5", DataTools.gsStr2Sql(sStatusLocation), true);
            // Shipment info is cut with gsLeft(50) when present; a null value is passed to
            // gsStr2Sql unchanged.
            sSql = StringFunctions.Replace(sSql, "$6", DataTools.gsStr2Sql(sShipmentInfo != null ? sShipmentInfo.gsLeft(50) : sShipmentInfo), true);
            sSql = StringFunctions.Replace(sSql, "$7", 0, true);
            // InsertDate is the server's local time at insert, while StatusDate keeps the event's
            // own timestamp.
            sSql = StringFunctions.Replace(sSql, "$8", DataTools.gsDateTime2Sql(DateTime.Now), true);
            sSql += System.Environment.NewLine + "END";
            DataMethods2.glDBExecute(oClientInfo, sSql);
        }

        /// <summary>
        /// Fetches nothing: for shipcloud it only writes a translated entry to the carrier error
        /// log for the tracking number, saying that manual polling is not offered and that webhooks
        /// are recommended for updates.
        /// </summary>
        internal static void mShipcloudTrackingStatus(ClientInfo oClientInfo, string sTrackingNumber)
        {
            Tools.bWriteCarrierErrorLog(oClientInfo, sTrackingNumber, Dictionary.gsTranslate(oClientInfo, "Bei Shipcloud ist bisher kein manueller Abruf vorgesehen. Wir empfehlen Webhooks zur automatischen Aktualisierung."), "", "shipcloud");
        }

        #endregion
    }

    #region Shipcloud classes
    /// <summary>
    /// Each property name becomes the stored format name in mAddLabelFormats, so renaming a
    /// property changes the keys written to tdShipmentCarrierShipcloudLabelFormats.
    /// </summary>
    public class ShipcloudLabelFormats
    {
        public IList<string> standard { get; set; }
        public IList<string> returns { get; set; }
        public IList<string> dhl_warenpost { get; set; }
        public IList<string> one_day { get; set; }
        public IList<string> one_day_early { get; set; }
        public IList<string> gls_pick_and_ship { get; set; }
        public IList<string> ups_express_1200 { get; set; }
        public IList<string> ups_expedited { get; set; }
    }
    #endregion

    #region Shipment costs
    /// <summary>
    /// The JsonProperty names are the API field names; the properties carry local prefixes, and
    /// without the attributes these fields would serialize under the prefixed names.
    /// </summary>
    public class ShipcloudShipmentQuotes
    {
        [JsonProperty("carrier")]
        public string sCarrier { get; set; }

        [JsonProperty("service")]
        public string sService { get; set; }

        [JsonProperty("from")]
        public ShipcloudAddress oShipmentAddressFrom { get; set; }

        [JsonProperty("to")]
        public ShipcloudAddress oShipmentAddressTo { get; set; }

        [JsonProperty("package")]
        public ShipcloudPackageType oPackage { get; set; }
    }

    /// <summary>
    /// Only the price field is read from the quote response; any other fields in the JSON are
    /// ignored when deserializing.
    /// </summary>
    public class ShipcloudShipmentQuotesResponse
    {
        [JsonProperty("price")]
        public decimal cPrice { get; set; }
    }
    #endregion
}
