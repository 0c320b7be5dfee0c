/*
 * Builds shipcloud shipment requests from stored sales order packages. mCreateShipment works
 * through a list of order and package pairs. For each pair it reads the package and carrier
 * template rows and fills a ShipcloudCreateShipmentType with addresses, size, weight and
 * additional services. It posts this to the shipcloud shipments endpoint, stores the label as a
 * PDF, and writes the tracking number, shipment id and price back to the package, order and
 * delivery tables. msGetShipcloudQuoteContent repeats the address and package steps for one
 * package but only returns the JSON. Both read the package through mGetPackageRecordset and pick
 * sender and recipient the same way.
 */
using System;
using System.Collections.Generic;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Newtonsoft;
using Newtonsoft.Json;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipcloudShipments
    {
        /// <summary>
        /// Takes comma-separated pairs of order id and package id joined by a space; for example
        /// "100 7,100 8" makes two shipments for order 100. Each pair is finished completely,
        /// including the HTTP call and database updates, before the next starts. An exception
        /// therefore ends the call with earlier pairs already stored. Checked problems are reported
        /// through oClientInfo.oErrors, not through a return value.
        /// </summary>
        internal static void mCreateShipment(ClientInfo oClientInfo, string sItems) // "OrderID PackageID" pairs
        {
            int lOrderID;
            int lPackageID;

            //packages splitten/iterieren
            foreach (string sOrderIdPackageID in StringFunctions.Split(sItems, ","))
            {
                // These values are reset on every pair so nothing from the previous package
                // carries over.
                string sTemplateID = "";
                string sPackageDesc = "";
                string sShipmentPackageType = "";
                string sShipmentService = "";
                string sShipmentCarrier = "";
                string sTemplatePrinter = "";
                int lEmployee = 0;

                // Splits on a single space; a pair without a space yields one element and goes to
                // the error branch below.
                string[] split = sOrderIdPackageID.Split(' ');

                // Carrier reference and the external sender flag come from the Shipcloud carrier
                // row; they don't depend on the pair but are read again on each pass.
                string sCarrierReference = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrierReference", "tdShipmentCarriers", "ShipmentCarrier='Shipcloud'", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                bool bUseExternalSender = DataMethods.gbGetDBValue(oClientInfo, "UseExternalSender", "tdShipmentCarriers", "ShipmentCarrier='Shipcloud'", false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                //get Ids
                if (split.Length > 1)
                {
                    // Only the first two parts are used; any further parts are ignored.
                    lOrderID = DataTypeFunctions.glCInt(split[0]);
                    lPackageID = DataTypeFunctions.glCInt(split[1]);
                }
                else
                {
                    // A pair without a package id is logged and reported, and break leaves the
                    // whole loop, so later pairs in sItems are not processed either.
                    Tools.bWriteCarrierErrorLog(oClientInfo, sOrderIdPackageID, "Verpackungsinformation nicht gefunden", "ERROR", "shipcloud");
                    oClientInfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Bitte für shipcloud die Paketscheine aus der jeweiligen Verpackung erstellen oder die Versandschnittstelle nutzen."));
                    break;
                }


                //read records
                Recordset rstPackageDetails = mGetPackageRecordset(oClientInfo, lPackageID);

                // Template, descriptions, service and carrier come from the package row joined
                // with its carrier template in mGetPackageRecordset.
                sTemplateID = rstPackageDetails.Fields["ShipmentTemplate"].sValue;
                sShipmentPackageType = rstPackageDetails.Fields["PackageTypeDesc"].sValue;
                sPackageDesc = rstPackageDetails.Fields["PackageDesc"].sValue;
                sShipmentService = rstPackageDetails.Fields["ShipmentService"].sValue;
                sShipmentCarrier = rstPackageDetails.Fields["ShipmentCarrier"].sValue;

                // The template row supplies custom sender, employee and label printer; without a
                // row, lEmployee stays 0 and sTemplatePrinter stays empty.
                Recordset rstShipmentDetails = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "ShipmentCustomSender,ShipmentEmployee,ShipmentTemplatePrinter", "tdShipmentCarrierTemplates", "ShipmentCarrierTemplate = " + sTemplateID.gs2Sql(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (rstShipmentDetails.RecordCount > 0)
                {
                    lEmployee = rstShipmentDetails.Fields["ShipmentEmployee"].lValue;
                    sTemplatePrinter = rstShipmentDetails.Fields["ShipmentTemplatePrinter"].sValue;
                }


                // Request and response objects are created fresh for each pair.
                ShipcloudCreateShipmentType oShipcloudCreateShipmentType = new ShipcloudCreateShipmentType();
                ShipcloudCreateShipmentResponseType oShipcloudCreateShipmentResponseType = new ShipcloudCreateShipmentResponseType();

                //Addresses
                oShipcloudCreateShipmentType.oShipmentAddressTo = new ShipcloudAddress();

                oShipcloudCreateShipmentType.sService = sShipmentService;
                oShipcloudCreateShipmentType.sCarrier = sShipmentCarrier;
                // A label is always requested, so the response is expected to carry the label URL
                // used for the PDF below.
                oShipcloudCreateShipmentType.bCreateLabel = true;
                oShipcloudCreateShipmentType.sShipmentDescription = sPackageDesc;

                ShipmentAddress oShipmentAddress = new ShipmentAddress();

                // Lower-casing makes the check case-insensitive, so "Returns" also counts as a
                // return shipment.
                if (oShipcloudCreateShipmentType.sService.ToLower().Equals("returns"))
                {
                    //for returns we swap from and to
                    oShipmentAddress.InitAddress(oClientInfo, lOrderID.ToString());
                    oShipcloudCreateShipmentType.oShipmentAddressFrom = new ShipcloudAddress();
                    oShipcloudCreateShipmentType.oShipmentAddressFrom = oShipmentAddress.oGetShipcloudAddress(oClientInfo);
                    oShipmentAddress = new ShipmentAddress();
                    // For a return, the recipient is the template's configured sender, built with
                    // the template employee.
                    oShipmentAddress.InitAddressSender(oClientInfo, rstShipmentDetails.Fields["ShipmentCustomSender"].lValue, 0);
                    oShipcloudCreateShipmentType.oShipmentAddressTo = oShipmentAddress.oGetShipcloudAddress(oClientInfo, lEmployee);
                }
                else
                {
                    // With UseExternalSender set, oShipmentAddressFrom stays null and
                    // NullValueHandling.Ignore drops it from the JSON, so no from address is sent.
                    if (!bUseExternalSender)
                    {
                        oShipcloudCreateShipmentType.oShipmentAddressFrom = new ShipcloudAddress();
                        oShipmentAddress.InitAddressSender(oClientInfo, rstShipmentDetails.Fields["ShipmentCustomSender"].lValue, 0);
                        oShipcloudCreateShipmentType.oShipmentAddressFrom = oShipmentAddress.oGetShipcloudAddress(oClientInfo, lEmployee);
                    }
                    // A new ShipmentAddress keeps the sender initialisation from leaking into the
                    // order's delivery address.
                    oShipmentAddress = new ShipmentAddress();
                    oShipmentAddress.InitAddress(oClientInfo, lOrderID.ToString());
                    oShipcloudCreateShipmentType.oShipmentAddressTo = oShipmentAddress.oGetShipcloudAddress(oClientInfo);
                }


                // Package
                oShipcloudCreateShipmentType.oPackage = new ShipcloudPackageType();
                // Dimensions are read from the package row's length, width and height columns.
                oShipcloudCreateShipmentType.oPackage.cHeight = DataTypeFunctions.gcCCur(rstPackageDetails.Fields["PackageHeight"].ToString());
                oShipcloudCreateShipmentType.oPackage.cLength = DataTypeFunctions.gcCCur(rstPackageDetails.Fields["PackageLength"].ToString());
                oShipcloudCreateShipmentType.oPackage.cWidth = DataTypeFunctions.gcCCur(rstPackageDetails.Fields["PackageWidth"].ToString());
                // The parcel type is the carrier template's ShipmentPackageType, not the package
                // type description read above.
                oShipcloudCreateShipmentType.oPackage.sParcelType = rstPackageDetails.Fields["ShipmentPackageType"].ToString();

                decimal dc = 0;
                // decimal.TryParse sets dc to 0 when TotalWeight doesn't parse, so such a package
                // is sent with weight 0.
                decimal.TryParse(rstPackageDetails.Fields["TotalWeight"].ToString(), out dc);
                oShipcloudCreateShipmentType.oPackage.cWeight = dc;


                // Additional services are configured per template and carrier; only rows matching
                // the package's carrier name are loaded.
                Recordset rstShipcloudAddService = DataMethods.grsGetDBRecordset(oClientInfo, "ShipcloudAddServiceName,ShipcloudCarrierName,Message,ContactInfo,HandlingOption,MinAge,Language", "tdShipmentCarrierTemplatesAddServices", "ShipmentCarrierTemplate=" + sTemplateID.gs2Sql() + " AND ShipcloudCarrierName = " + sShipmentCarrier.gs2Sql(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (rstShipcloudAddService.RecordCount > 0)
                {
                    // One array slot per service row; each row is stored at the slot given by the
                    // recordset's AbsolutePosition.
                    IList<ShipcloudAdditionalServices> oShipcloudAdditionalServicesArray = new ShipcloudAdditionalServices[rstShipcloudAddService.RecordCount];

                    while (!rstShipcloudAddService.EOF)
                    {
                        ShipcloudAdditionalServicesProperties oAdditionalProps = new ShipcloudAdditionalServicesProperties();

                        // Message holds an attribute name, not text: the message is read from
                        // column Attr_ plus that name in tdAttributeValues for this order, so the
                        // name Note reads Attr_Note.
                        if (rstShipcloudAddService.Fields["Message"].sValue.bIsNotNullOrEmpty())
                        {
                            string sAttrName = rstShipcloudAddService.Fields["Message"].sValue;
                            string sMessage = DataMethods.gsGetDBValue(oClientInfo, "Attr_" + sAttrName, "tdAttributeValues", "EntityID = 3000 AND RecordID=" + lOrderID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            oAdditionalProps.sMessage = sMessage;
                        }

                        // Only a positive MinAge is set; 0 leaves lMinAge at its default.
                        if (rstShipcloudAddService.Fields["MinAge"].lValue > 0)
                        {
                            oAdditionalProps.lMinAge = rstShipcloudAddService.Fields["MinAge"].lValue;
                        }

                        if (rstShipcloudAddService.Fields["HandlingOption"].sValue.bIsNotNullOrEmpty())
                        {
                            oAdditionalProps.sHandling = rstShipcloudAddService.Fields["HandlingOption"].sValue;
                        }

                        // "1" takes the sales order's language. "0" takes the contact's language
                        // and falls back to the order's when that is empty. Any other value keeps
                        // "DE".
                        if (rstShipcloudAddService.Fields["Language"].sValue.bIsNotNullOrEmpty())
                        {
                            string sLanguage = "DE";
                            switch (rstShipcloudAddService.Fields["Language"].sValue)
                            {
                                case "1":
                                    sLanguage = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(ul.LanguageISO2,so.[Language],'') as [Language]", "tdSalesOrders AS so INNER JOIN tdUserLanguages AS ul ON so.[Language] = ul.LanguageID ", "OrderID = " + lOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    break;
                                case "0":
                                    sLanguage = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(ul.LanguageISO2,c.[Language],'') as [Language]", "tdSalesOrders AS so INNER JOIN tdContacts AS c on so.ContactID = c.ContactID LEFT JOIN tdUserLanguages AS ul ON c.[Language] = ul.LanguageID ", "OrderID = " + lOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    if (sLanguage.bIsNullOrEmpty())
                                    {
                                        sLanguage = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(ul.LanguageISO2,so.[Language],'') as [Language]", "tdSalesOrders AS so INNER JOIN tdUserLanguages AS ul ON so.[Language] = ul.LanguageID ", "OrderID = " + lOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    }
                                    break;
                            }

                            // Long or one-letter values become two-letter codes, so "Englisch"
                            // becomes "EN" and "F" becomes "FR"; other values, including an empty
                            // query result, pass through unchanged.
                            if (sLanguage.Equals("D") || sLanguage.Equals("Deutsch"))
                            {
                                sLanguage = "DE";

                            }
                            else if (sLanguage.Equals("E") || sLanguage.Equals("Englisch"))
                            {
                                sLanguage = "EN";
                            }
                            else if (sLanguage.Equals("F"))
                            {
                                sLanguage = "FR";
                            }

                            oAdditionalProps.sLanguage = sLanguage;
                        }

                        if (rstShipcloudAddService.Fields["ContactInfo"].sValue.bIsNotNullOrEmpty())
                        {
                            string sEmailAddress = "";
                            string sMobilePhone = "";

                            // ContactInfo picks the notification channel; unknown values leave
                            // email and SMS unset.
                            switch (rstShipcloudAddService.Fields["ContactInfo"].sValue)
                            {
                                case "Email":
                                    // Email prefers the contact's email, then the delivery
                                    // address, then the order address; when all are empty, the
                                    // recipient address email is used.
                                    sEmailAddress = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(c.Email,dad.Email,ad.Email,'') ", "tdSalesOrders AS so LEFT JOIN tdContacts AS c on so.ContactID = c.ContactID LEFT JOIN tdAddresses AS dad ON dad.AddressID = so.DeliveryAddressID LEFT JOIN tdAddresses AS ad ON ad.AddressID = so.AddressID", "OrderID = " + lOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    if (sEmailAddress.bIsNullOrEmpty())
                                    {
                                        sEmailAddress = oShipcloudCreateShipmentType.oShipmentAddressTo.sEmail;
                                    }

                                    oAdditionalProps.sEmail = sEmailAddress.gsLeft(100).Split(';')[0];

                                    break;
                                case "Email2":
                                    // Email2 differs from Email only in priority: the delivery
                                    // address email comes before the contact's.
                                    sEmailAddress = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(dad.Email,c.Email,ad.Email,'') ", "tdSalesOrders AS so LEFT JOIN tdContacts AS c on so.ContactID = c.ContactID LEFT JOIN tdAddresses AS dad ON dad.AddressID = so.DeliveryAddressID LEFT JOIN tdAddresses AS ad ON ad.AddressID = so.AddressID", "OrderID = " + lOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    if (sEmailAddress.bIsNullOrEmpty())
                                    {
                                        sEmailAddress = oShipcloudCreateShipmentType.oShipmentAddressTo.sEmail;
                                    }

                                    oAdditionalProps.sEmail = sEmailAddress.gsLeft(100).Split(';')[0];
                                    break;
                                case "SMS":
                                    // SMS uses the contact's mobile number and falls back to the
                                    // general phone number.
                                    sMobilePhone = DataMethods.gsGetDBValue(oClientInfo, "COALESCE(c.MobilePhone,c.PhoneNr,'')", "tdSalesOrders AS so INNER JOIN tdContacts AS c on so.ContactID = c.ContactID", "OrderID = " + lOrderID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    oAdditionalProps.sSMS = sMobilePhone;
                                    break;
                            }

                        }


                        // Each service is named by ShipcloudAddServiceName and carries the
                        // properties collected above; properties left unset are omitted from the
                        // JSON.
                        oShipcloudAdditionalServicesArray[rstShipcloudAddService.AbsolutePosition] = new ShipcloudAdditionalServices { sName = rstShipcloudAddService.Fields["ShipcloudAddServiceName"].sValue, oShipcloudAdditionalProperties = oAdditionalProps };
                        rstShipcloudAddService.MoveNext();
                    }

                    // Only set when at least one service row exists; otherwise the property stays
                    // null and is omitted from the request.
                    oShipcloudCreateShipmentType.oAdditionalServices = oShipcloudAdditionalServicesArray;
                }

                // Shipcloud's notification email is the recipient address email.
                oShipcloudCreateShipmentType.sNotificationEmail = oShipcloudCreateShipmentType.oShipmentAddressTo.sEmail;

                // The reference text is built by Tools.gsGetReferenceText from the carrier
                // reference setting and the order id.
                oShipcloudCreateShipmentType.sReferenceText = Tools.gsGetReferenceText(oClientInfo, sCarrierReference, "shipcloud", lOrderID);

                // Null properties are left out, so unset parts such as the sender or services
                // don't appear as null in the request.
                string json = JsonConvert.SerializeObject(oShipcloudCreateShipmentType, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                // The POST response is parsed into ShipcloudCreateShipmentResponseType, which
                // supplies label URL, tracking number, shipment id and price for the steps below.
                string sShipmentResponse = ShipcloudService.sGetShipcloudResponse(oClientInfo, "", "https://api.shipcloud.io/v1/shipments", "POST", json);
                oShipcloudCreateShipmentResponseType = JsonConvert.DeserializeObject<ShipcloudCreateShipmentResponseType>(sShipmentResponse);

                // The file name joins order id and package id with no separator, so order 12 and
                // package 345 give shipcloud_12345_OrderPDF.pdf. The response label URL and the
                // template printer are passed along with it.
                Tools.gCreatePDFfromLink(oClientInfo, "shipcloud_" + lOrderID.ToString() + lPackageID.ToString() + "_OrderPDF.pdf", "Paketschein shipcloud, Template:" + sTemplateID + " ,Uhrzeit: " + DateTime.Now.ToString(), oShipcloudCreateShipmentResponseType.sLabelURL, lOrderID, sTemplatePrinter);

                // Writes tracking number, shipment id, price formatted to two decimals and the
                // current time back to the package row.
                DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrderPackages", "TrackingID=" + oShipcloudCreateShipmentResponseType.sTrackingnumber.gs2Sql() + ",ShipmentID=" + oShipcloudCreateShipmentResponseType.sID.gs2Sql() + ",PackagePrice=" + DataTypeFunctions.gcCCur(oShipcloudCreateShipmentResponseType.cPrice.gsFormatNumber(2)).gs2Sql() + ",ShipmentDate=" + DataTools.gsDateTime2Sql(DateTime.Now), "PackageID=" + lPackageID);
                // The order keeps only one tracking number; with several packages per order, each
                // package overwrites the previous one.
                DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrders", "ParcelTrackingNumber=" + oShipcloudCreateShipmentResponseType.sTrackingnumber.gs2Sql(), "OrderID=" + lOrderID.ToString());


                // There is one tdDeliveries row per order: it is inserted on the first shipment
                // and otherwise updated with the new tracking number and transfer date.
                if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdDeliveries", "OrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdDeliveries (OrderID,TransferType,TransferDate,ChangeUser, TrackingID,TransferFormat) VALUES (" + lOrderID.ToString() + ",0,Getdate(),'SY001'," + oShipcloudCreateShipmentResponseType.sTrackingnumber.gs2Sql() + ",'shipcloud') ");
                }
                else
                {
                    DataMethods2.glDBUpdate(oClientInfo, "tdDeliveries", "TrackingID=" + oShipcloudCreateShipmentResponseType.sTrackingnumber.gs2Sql() + ",TransferFormat='shipcloud',TransferDate=Getdate()", "OrderID=" + lOrderID.ToString());
                }

                // Success is logged with tracking number, service, package type and template,
                // keyed by the order id.
                Tools.bWriteCarrierLog(oClientInfo, lOrderID.gs2Sql(), dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Paketschein mit Vorlage " + sTemplateID + " erfolgreich erstellt für Paket " + sShipmentPackageType),
                        "", "shipcloud", false, oShipcloudCreateShipmentResponseType.sTrackingnumber, sShipmentService, sShipmentPackageType, sTemplateID);
            }
        }

        /// <summary>
        /// Builds the JSON body of a shipcloud quote for one package and returns it without
        /// sending. Addresses follow the same rules as mCreateShipment. No label flag, description
        /// or additional services are set.
        /// </summary>
        internal static string msGetShipcloudQuoteContent(ClientInfo oClientInfo, string sOrderID, int lPackageID)
        {
            string sQuoteJson = "";
            string sShipmentCarrier = "";
            string sShipmentService = "";
            string sTemplateID = "";
            int lEmployee = 0;
            // The external sender flag decides below whether a from address is included.
            bool bUseExternalSender = DataMethods.gbGetDBValue(oClientInfo, "UseExternalSender", "tdShipmentCarriers", "ShipmentCarrier='Shipcloud'", false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            ShipcloudPackageType oShipcloudPackageType = new ShipcloudPackageType();
            ShipmentAddress oShipmentAddress = new ShipmentAddress();
            ShipcloudShipmentQuotes oQuoteBody = new ShipcloudShipmentQuotes();

            // Template, carrier, service, dimensions and weight all come from this one package
            // row.
            Recordset rstPackageDetails = mGetPackageRecordset(oClientInfo, lPackageID);
            sTemplateID = rstPackageDetails.Fields["ShipmentTemplate"].sValue;

            Recordset rstShipmentDetails = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "ShipmentCustomSender,ShipmentEmployee", "tdShipmentCarrierTemplates", "ShipmentCarrierTemplate = " + sTemplateID.gs2Sql(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Without a template row, lEmployee stays 0.
            if (rstShipmentDetails.RecordCount > 0)
            {
                lEmployee = rstShipmentDetails.Fields["ShipmentEmployee"].lValue;
            }

            sShipmentCarrier = rstPackageDetails.Fields["ShipmentCarrier"].ToString();
            sShipmentService = rstPackageDetails.Fields["ShipmentService"].ToString();

            oShipcloudPackageType.cHeight = DataTypeFunctions.gcCCur(rstPackageDetails.Fields["PackageHeight"].ToString());
            oShipcloudPackageType.cLength = DataTypeFunctions.gcCCur(rstPackageDetails.Fields["PackageLength"].ToString());
            oShipcloudPackageType.cWidth = DataTypeFunctions.gcCCur(rstPackageDetails.Fields["PackageWidth"].ToString());

            decimal dc = 0;
            // A weight that doesn't parse is sent as 0.
            decimal.TryParse(rstPackageDetails.Fields["TotalWeight"].ToString(), out dc);
            oShipcloudPackageType.cWeight = dc;
            oShipcloudPackageType.sParcelType = rstPackageDetails.Fields["ShipmentPackageType"].ToString();

            oQuoteBody.oPackage = oShipcloudPackageType;
            oQuoteBody.sService = sShipmentService;
            oQuoteBody.sCarrier = sShipmentCarrier;
            // Returns swap sender and recipient as in mCreateShipment; ToLower makes the check
            // case-insensitive.
            if (sShipmentService.ToLower().Equals("returns"))
            {
                oShipmentAddress.InitAddress(oClientInfo, sOrderID);
                oQuoteBody.oShipmentAddressFrom = oShipmentAddress.oGetShipcloudAddress(oClientInfo);
                oShipmentAddress = new ShipmentAddress();
                oShipmentAddress.InitAddressSender(oClientInfo, rstShipmentDetails.Fields["ShipmentCustomSender"].lValue, 0);
                oQuoteBody.oShipmentAddressTo = oShipmentAddress.oGetShipcloudAddress(oClientInfo, lEmployee);
            }
            else
            {
                // With the external sender flag set, the from address stays null and is omitted by
                // NullValueHandling.Ignore.
                if (!bUseExternalSender)
                {
                    oShipmentAddress.InitAddressSender(oClientInfo, rstShipmentDetails.Fields["ShipmentCustomSender"].lValue, 0);
                    oQuoteBody.oShipmentAddressFrom = oShipmentAddress.oGetShipcloudAddress(oClientInfo, lEmployee);
                }
                // A new ShipmentAddress keeps sender data out of the delivery address.
                oShipmentAddress = new ShipmentAddress();
                oShipmentAddress.InitAddress(oClientInfo, sOrderID);
                oQuoteBody.oShipmentAddressTo = oShipmentAddress.oGetShipcloudAddress(oClientInfo);
            }


            sQuoteJson = JsonConvert.SerializeObject(oQuoteBody, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

            return sQuoteJson;
        }
        /// <summary>
        /// Loads one package joined with its package type and carrier template. Because both joins
        /// are inner joins, a package missing either one yields an empty recordset.
        /// </summary>
        private static Recordset mGetPackageRecordset(ClientInfo oClientInfo, int lPackageID)
        {
            //package
            Recordset rstPackageDetails = DataMethods.grsGetDBRecordset(oClientInfo, "sct.ShipmentCarrierName as ShipmentCarrier, sct.ShipmentService, sct.ShipmentPackageType,pt.PackageTypeDesc,ShipmentTemplate,PackageLength,PackageWidth, PackageHeight,TotalWeight, PackageDesc", "tdSalesOrderPackages AS sop INNER JOIN tdPackagesTypes AS pt ON sop.PackageType = pt.PackageTypeID INNER JOIN tdShipmentCarrierTemplates AS sct ON sct.ShipmentCarrierTemplate = sop.ShipmentTemplate", "PackageID=" + lPackageID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            return rstPackageDetails;
        }
    }
}
