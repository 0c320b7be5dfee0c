/*
 * Fetches DPD tracking for one or more comma-separated parcel label numbers and stores each
 * label's status history in tdShipmentCarrierTracking. sGetTrackingData picks the stage or live
 * ParcelLifeCycleService endpoint from the DPD carrier row's ShipmentCarrierLive. It attaches the
 * authentication from Tools.oDPDAuthentication, calls getTrackingData once per label and passes
 * each result to bImportTrackingDataDPD. That method deletes the label's earlier rows, inserts one
 * row per status and writes a carrier log entry. The caller gets back "OK;", "AuthError", an empty
 * string or exception text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService;
using Newtonsoft.Json;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class DPDTrackingData
    {
        public string sGetTrackingData(ClientInfo oClientInfo, string parcelLabelNumber)
        {
            try
            {
                int iLive = DataMethods.glGetDBValue(oClientInfo,
                                                    "ShipmentCarrierLive",
                                                    "tdShipmentCarriers",
                                                    "ShipmentCarrier='DPD'",
                                                    0, PublicEnums.wfEnumDataSources.wfDataSourceClient);


                ParcelLifeCycleServicePublic_2_0 oPLService = new ParcelLifeCycleServicePublic_2_0();


                // ShipmentCarrierLive of 0 switches to the stage URL; any other value keeps the
                // proxy's built-in Url.
                if (iLive == 0)
                {
                    //NUR Testsystem
                    oPLService.Url = "https://public-ws-stage.dpd.com/services/ParcelLifeCycleService/V2_0/";
                }
                
                // The "Tracking" authentication must be set on the proxy before any call; an empty
                // authToken ends the method with "AuthError" and DPD is never queried.
                oPLService.authenticationValue = (DPDParcelLifeCycleService.authentication)Tools.oDPDAuthentication(oClientInfo, "Tracking");

                if (oPLService.authenticationValue.authToken.Length > 0)
                {
                    // parcelLabelNumber is split on commas, so "A,B" gives two getTrackingData
                    // calls, one per label number, each imported separately.
                    string sResult = "";
                    //Versuch mehrere ParcelLabelNumbers abzufragen
                    string[] items = StringFunctions.Split(parcelLabelNumber, ",");

                    //trackingData result.
                    foreach (string item in items)
                    {
                        TrackingResult oTrackingResult = oPLService.getTrackingData(item);

                        //Zieldatenbank schreiben
                        if(bImportTrackingDataDPD(oClientInfo, oTrackingResult, item))
                        {
                            // sResult is set, not appended, so two successful labels still return
                            // "OK;". It stays empty only if every import returns false.
                            sResult = "OK;";
                        }
                    }
                    return sResult;
                }
                else
                {
                    return "AuthError";
                }
            }
            catch (Exception oError)
            {
                // An exception from any label discards the outcome of labels already imported and
                // returns the text DPDErrorObject writes into sResult.
                string sResult = "";
                DPDException CE = new DPDException();
                var dpd = CE.DPDErrorObject(ref oError, ref sResult);

                return sResult;
            }
        }

        /// <summary>
        /// Rebuilds the stored history of one label. It returns true when it finishes, whether or
        /// not DPD had status data. It returns false only when an exception is caught, after adding
        /// its message to oClientInfo.oErrors.
        /// </summary>
        private bool bImportTrackingDataDPD(ClientInfo oClientInfo, TrackingResult oTrackingResult, string sParcelLabelNumber)
        {
            string sShipmentCarrier = "DPD";
            string sTrackingNumber = sParcelLabelNumber;
            string sContactName = null;
            string sProduct = null;
            int iRecords = 0;

            try
            {
                if (oTrackingResult.contactInfo != null)
                {
                    // Only the first contactInfo entry is used; when its linkTarget is empty,
                    // ContactInfo is stored as null.
                    if (oTrackingResult.contactInfo[0].linkTarget.bIsNotNullOrEmpty())
                    {
                        sContactName = oTrackingResult.contactInfo[0].linkTarget.ToString();
                    }
                }

                if (oTrackingResult.shipmentInfo != null)
                {
                    // The first content line of the service description becomes the ShipmentInfo
                    // column of every inserted row.
                    if (oTrackingResult.shipmentInfo.serviceDescription.content[0].content != null)
                    {
                        sProduct = oTrackingResult.shipmentInfo.serviceDescription.content[0].content.ToString();
                    }
                }

                // Earlier rows for this carrier and label are deleted only when DPD returns
                // statuses, so the inserts rebuild the history from the current response. Without
                // statusInfo the stored rows stay and an error log entry is written.
                if (oTrackingResult.statusInfo != null)
                {

                    //Alte Einträge löschen
                    DataMethods2.glDBExecuteNoTrans(oClientInfo,
                                                    "DELETE FROM tdShipmentCarrierTracking where (ShipmentCarrier="
                                                    + sShipmentCarrier.gsStr2Sql() + "  AND TrackingNumber="
                                                    + sTrackingNumber.gsStr2Sql() + ") ",
                                                    PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    foreach (StatusInfo oStatusInfo in oTrackingResult.statusInfo)
                    {
                        DateTime StatusDate = default(DateTime);
                        int iCurrentStatus = 0;
                        string sStatus = null;

                        // isCurrentStatus is stored as 1 or 0 in CurrentStatus.
                        if (oStatusInfo.isCurrentStatus == true)
                        {
                            iCurrentStatus = 1;
                        }

                        if (oStatusInfo.date != null)
                        {
                            // A date that fails to parse leaves StatusDate at default(DateTime),
                            // which is still written to StatusDate.
                            DateTime.TryParse(oStatusInfo.date.ToString(), out StatusDate);
                        }

                        // All description lines are joined, each followed by Environment.NewLine,
                        // so lines "A" and "B" become "A", newline, "B", newline as StatusInfo.
                        foreach (ContentLine ws in oStatusInfo.description.content)
                        {
                            sStatus = sStatus + ws.content.ToString() + Environment.NewLine;
                        }

                        // The insert is guarded by IF NOT EXISTS on carrier, label and a LIKE
                        // match on the same status text. A status whose text repeats within one
                        // response therefore produces only one row.
                        string sSQL = "IF NOT EXISTS (SELECT * from tdShipmentCarrierTracking where (ShipmentCarrier="
                                            + sShipmentCarrier.gsStr2Sql() + "  AND TrackingNumber="
                                            + sTrackingNumber.gsStr2Sql() + ") and StatusInfo like "+sStatus.gsStr2Sql()+")";

                        sSQL += Environment.NewLine + "BEGIN" + Environment.NewLine;

                        sSQL += "Insert Into tdShipmentCarrierTracking (ShipmentCarrier,Trackingnumber,StatusInfo,StatusDate,ContactInfo,ShipmentInfo,CurrentStatus,InsertDate) VALUES ($1,$2,$3,$4,$5,$6,$7,$8)";

                        // Placeholders $1 to $8 are replaced in order with quoted values. $7 is
                        // the bare 0 or 1, and $8 is the local insert time.
                        sSQL = sSQL.Replace("$1", sShipmentCarrier.gsStr2Sql());
                        sSQL = sSQL.Replace("$2", sTrackingNumber.gsStr2Sql());
                        sSQL = sSQL.Replace("$3", sStatus.gsStr2Sql());
                        sSQL = sSQL.Replace("$4", StatusDate.gsDate2Sql());
                        sSQL = sSQL.Replace("$5", sContactName.gsStr2Sql());
                        sSQL = sSQL.Replace("$6", sProduct.gsStr2Sql());
                        sSQL = sSQL.Replace("$7", iCurrentStatus.ToString());
                        sSQL = sSQL.Replace("$8", DateTime.Now.gsDateTime2Sql());

                        sSQL += Environment.NewLine + "END";

                        // Each status is sent as its own statement, and iRecords counts how many
                        // were executed.
                        DataMethods2.glDBExecute(oClientInfo, sSQL);
                            iRecords = iRecords + 1;
                   }

                    // Success is logged with the error flag false after all statuses are written;
                    // the else branch logs with true.
                    Tools.bWriteCarrierLog(oClientInfo, "", Dictionary.gsTranslate(oClientInfo, "Tracking Status Update erfolgreich"),
                                                            "", sShipmentCarrier, false, sTrackingNumber);
                }
                else
                {
                    //DPD hat keinen Status verfügbar (Sendung nicht erfasst)
                    Tools.bWriteCarrierLog(oClientInfo, "", Dictionary.gsTranslate(oClientInfo, "Keine StatusInfo verfügbar. Tracking Status Update abgebrochen"),
                                                            "", sShipmentCarrier, true, sTrackingNumber);
                }

                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(e.Message);

                return false;
            }
        }

    }
}
