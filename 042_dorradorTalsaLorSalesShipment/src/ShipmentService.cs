/*
 * Sends sales orders to the DPD ShipmentService and records the labels it returns. storeOrders
 * reads the DPD carrier row once, picks the stage or live endpoint and obtains a "Shipment"
 * authentication. For each comma-separated item it builds one shipmentServiceData from
 * tdSalesOrders and tdSalesOrderPackages and submits it in its own storeOrders call. Successful
 * responses yield a label PDF, tracking numbers on packages or the order, a tdDeliveries row and
 * carrier log entries, while faults and exceptions are logged per item. msReplaceDataCodes turns a
 * "$Column" reference into a value from the order row.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Orders;
using System;
using System.Web;
using System.Web.Services;
using System.Collections.Generic;
using dorrador.TalsaLor.Sales.Shipment.DPDShipmentService;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Newtonsoft.Json;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipmentService
    {
        public string storeOrders(ClientInfo oClientInfo,
            string sItems)
        {
            // These locals are declared once for the whole call, and each item reassigns the ones
            // its branch uses. bHazardousOrder is reassigned only when the carrier's
            // LimitedQuantity flag is set; otherwise it stays false for every item.
            string sShipmentCondition = null;
            string _sProduct = null;
            string sProductDesc = null;
            string sOrderNumber = null;
            string sCustomerNumber = null;
            string sReferenceText = null;
            string sDepot = null;
            string sReferenceCol1 = null;
            string sReferenceCol2 = null;
            decimal decWeight = 0;

            int iLive = 0;
            bool bPacketPredict = false;
            bool bLimitedQuantity = false;
            bool bHazardousOrder = false;

            // The DPD row of tdShipmentCarriers supplies settings that apply to every item: depot,
            // reference columns, LimitedQuantity, address options, print options and PredictType.
            Recordset oDepot = DataMethods.grsGetDBRecordsetCache(oClientInfo,
                            "*", "tdShipmentCarriers",
                             "ShipmentCarrier='DPD'",
                             "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            sDepot = oDepot["ShipmentCarrierDepot"].sValue;
            // The reference settings read here go through Tools.gsGetReferenceText per order
            // before they are sent as customer reference numbers.
            sReferenceCol1 = oDepot["ShipmentCarrierReference"].sValue;
            sReferenceCol2 = oDepot["ShipmentCarrierReference2"].sValue;

            // ShipmentCarrierLive of 0 makes the request go to the stage URL set below.
            iLive = dorrador.Sys.Data.DataMethods.glGetDBValue(oClientInfo,
                                            "ShipmentCarrierLive",
                                            "tdShipmentCarriers",
                                            "ShipmentCarrier='DPD'",
                                            0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Only with this carrier flag set does the order's own LimitedQuantity column decide
            // whether parcels are sent as hazardous limited quantities.
            bLimitedQuantity = oDepot["LimitedQuantity"].bValue;

            //************************** STORE Order *****************************************
            ShipmentServicePublic_4_4 oShipmentService = new ShipmentServicePublic_4_4();

            if (iLive == 0)
            {
                oShipmentService.Url = "https://public-ws-stage.dpd.com/services/ShipmentService/V4_4/";
            }

            //Get authentication Token
            oShipmentService.authenticationValue =
                            (authentication)Tools.oDPDAuthentication(oClientInfo, "Shipment");

            // Without a non-empty token no item is processed. The else branch logs and reports the
            // problem, and the method still returns "OK".
            if (oShipmentService.authenticationValue.authToken.Length > 0)
            {
                string[] items = StringFunctions.Split(sItems, ",");

                // Each item runs inside its own try, so an exception for one order is logged and
                // the loop continues with the next.
                foreach (string item in items)
                {
                    try
                    {
                        // iRecords is reset to 0 and raised to 1 for every item, so each request
                        // carries exactly one order, stored at index 0 of the one-element order
                        // array.
                        int iRecords = 0;

                        iRecords = iRecords + 1;
                        bool bSinglePackage = false;
                        bool bSaturday = false;

                        string sKeys = "ShipmentCarrier='DPD'";

                        // An item is "OrderID" or "OrderID PackageID". For example, "1234 5"
                        // limits the package query to PackageID=5 of order 1234, while "1234"
                        // selects every DPD package row of that order.
                        string[] word = item.Split(' ');

                        int _iOrderID = DataTypeFunctions.glCInt(word[0]);

                        if (word.Length > 1)
                        {
                            int _iPackageID = DataTypeFunctions.glCInt(word[1]);
                            sKeys = DataTools.gsClauseAnd(sKeys, "PackageID=" + _iPackageID);
                        }

                        sKeys = DataTools.gsClauseAnd(sKeys, "SalesOrderID =" + _iOrderID);
                        shipmentServiceData oShipmentServiceData = new shipmentServiceData();

                        storeOrders oStoreOrders = new storeOrders();
                        // Print options are rebuilt for every item from the carrier row.
                        oStoreOrders.printOptions = Tools.oGetDPDPrintOptions(oClientInfo, oDepot);


                        oStoreOrders.order = new shipmentServiceData[1];

                        Recordset rsSalesOrder = DataMethods.grsGetDBRecordsetCache(oClientInfo,
                            "ShipmentCondition,OrderNumber,CustomerNumber,ReferenceText, WeightSum,LimitedQuantity", "tdSalesOrders",
                            "OrderID=" + _iOrderID,
                            "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        // Volume concatenates length, width and height, each formatted to three
                        // digits. Dimensions 40, 30 and 20 give "040030020", later read as the
                        // number 40030020 for the parcel volume.
                        Recordset rsSalesOrderPackage = DataMethods.grsGetDBRecordsetCache(oClientInfo,
                            "PackageID,PackageTypeDesc,CONCAT(FORMAT(PackageLength,'000'),FORMAT(PackageWidth,'000'),FORMAT(PackageHeight,'000')) as Volume," +
                            "TotalWeight,SaturdayDelivery,ShipmentProduct,ShipmentCarrier,TrackingID", "tdSalesOrderPackages AS sop INNER JOIN tdPackagesTypes AS p ON p.PackageTypeID = sop.PackageType ",
                            sKeys,
                            "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        sOrderNumber = rsSalesOrder["OrderNumber"].sValue;
                        sCustomerNumber = rsSalesOrder["CustomerNumber"].sValue;
                        sReferenceText = rsSalesOrder["ReferenceText"].sValue;
                        //luftkonform
                        if (bLimitedQuantity)
                        {
                            bHazardousOrder = rsSalesOrder["LimitedQuantity"].bValue;
                        }

                        // The number of package rows chooses the source of product and weight.
                        // With none, the order's WeightSum goes into one parcel and the product
                        // comes from ShipmentCondition. With one, that package's product and
                        // weight are used. With more, the ShipmentCondition product applies and
                        // each package becomes its own parcel.
                        switch (rsSalesOrderPackage.RecordCount)
                        {
                            case 0:
                                //SinglePackage ohne Volummen
                                sShipmentCondition = rsSalesOrder["ShipmentCondition"].sValue;
                                decWeight = rsSalesOrder["WeightSum"].cValue;

                                _sProduct = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "CarrierProductName",
                                                                    "tdShipmentCarrierProducts",
                                                                    "ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql(),
                                                                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                sProductDesc = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "CarrierProductDesc",
                                                                    "tdShipmentCarrierProducts",
                                                                    "ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql(),
                                                                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                // A shipment condition with no DPD product mapping is logged as an
                                // error and skipped with continue, so nothing is sent for that
                                // order.
                                if (_sProduct.bIsNullOrEmpty())
                                {
                                    Tools.bWriteCarrierLog(oClientInfo,
                                                            _iOrderID.ToString(),
                                                            Dictionary.gsTranslate(oClientInfo, "Versandart <b>" + sShipmentCondition + "</b> ist keinem DPD Produkt zugeordnet"),
                                                            "ERROR", "DPD", true, "", sProductDesc, "", "");
                                    continue;
                                }

                                // NoPredict true sets bPacketPredict, which later suppresses the
                                // predict notification for this item.
                                bPacketPredict = DataMethods.gbGetDBValue(oClientInfo,
                                                                            "NoPredict",
                                                                            "tdShipmentCarrierProducts",
                                                                            ("ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql()),
                                                                            false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                break;
                            // The package's own ShipmentProduct wins; only when it is empty does
                            // the order's ShipmentCondition supply product and description.
                            case 1:
                                //SinglePackage mit Volumen
                                _sProduct = rsSalesOrderPackage["ShipmentProduct"].sValue;

                                sProductDesc = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "CarrierProductDesc",
                                                                    "tdShipmentCarrierProducts",
                                                                    "ShipmentCarrier='DPD' AND CarrierProductName=" + _sProduct.gs2Sql(),
                                                                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                // Weight comes from the package's TotalWeight rather than the
                                // order's WeightSum.
                                decWeight = rsSalesOrderPackage["TotalWeight"].cValue;

                                bPacketPredict = DataMethods.gbGetDBValue(oClientInfo,
                                                                            "NoPredict",
                                                                            "tdShipmentCarrierProducts",
                                                                            ("ShipmentCarrier='DPD' AND CarrierProductName=" + _sProduct.gs2Sql()),
                                                                            false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                //Velumen werden bereitgestellt
                                bSinglePackage = true;

                                if (_sProduct.bIsNullOrEmpty())
                                {
                                    sShipmentCondition = rsSalesOrder["ShipmentCondition"].sValue;

                                    _sProduct = DataMethods.gsGetDBValue(oClientInfo,
                                                                        "CarrierProductName",
                                                                        "tdShipmentCarrierProducts",
                                                                         "ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql(),
                                                                        "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                    sProductDesc = DataMethods.gsGetDBValue(oClientInfo,
                                                                        "CarrierProductDesc",
                                                                        "tdShipmentCarrierProducts",
                                                                        "ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql(),
                                                                        "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                    if (_sProduct.bIsNullOrEmpty())
                                    {
                                        Tools.bWriteCarrierLog(oClientInfo,
                                                                _iOrderID.ToString(),
                                                                Dictionary.gsTranslate(oClientInfo, "Versandart <b>" + sShipmentCondition + "</b> ist keinem DPD Produkt zugeordnet"),
                                                                "ERROR", "DPD", true, "", sProductDesc, rsSalesOrderPackage["PackageTypeDesc"].sValue, "");
                                        continue;
                                    }
                                }

                                // Saturday delivery is read from the package only for product E12;
                                // in every other case bSaturday stays false.
                                if (_sProduct.Equals("E12"))
                                {
                                    bSaturday = rsSalesOrderPackage["SaturdayDelivery"].bValue;
                                }
                                break;
                            // With several packages, the order-level ShipmentCondition picks the
                            // product. WeightSum is read, but the shipment is sent with the
                            // packages' own weights in the parcels below.
                            default:
                                //MPS mit Volummen
                                sShipmentCondition = rsSalesOrder["ShipmentCondition"].sValue;
                                decWeight = rsSalesOrder["WeightSum"].cValue;

                                _sProduct = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "CarrierProductName",
                                                                    "tdShipmentCarrierProducts",
                                                                    "ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql(),
                                                                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                sProductDesc = DataMethods.gsGetDBValue(oClientInfo,
                                                                    "CarrierProductDesc",
                                                                    "tdShipmentCarrierProducts",
                                                                    "ShipmentCarrier='DPD' AND ShipmentCondition=" + sShipmentCondition.gs2Sql(),
                                                                    "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                if (_sProduct.bIsNullOrEmpty())
                                {
                                    Tools.bWriteCarrierLog(oClientInfo,
                                                           _iOrderID.ToString(),
                                                            Dictionary.gsTranslate(oClientInfo, "Versandart <b>" + sShipmentCondition + "</b> ist keinem DPD Produkt zugeordnet"),
                                                            "ERROR", "DPD", true, "", sProductDesc, rsSalesOrderPackage["PackageTypeDesc"].sValue, "");
                                    continue;
                                }

                                bPacketPredict = DataMethods.gbGetDBValue(oClientInfo,
                                                                            "NoPredict",
                                                                            "tdShipmentCarrierProducts",
                                                                            ("ShipmentCondition=" + sShipmentCondition.gs2Sql()),
                                                                            false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                //Volumen sind da
                                bSinglePackage = true;
                                break;
                        }

                        sReferenceCol1 = Tools.gsGetReferenceText(oClientInfo, sReferenceCol1,
                                                                         "DPD", _iOrderID);

                        sReferenceCol2 = Tools.gsGetReferenceText(oClientInfo, sReferenceCol2,
                                                                          "DPD", _iOrderID);

                        generalShipmentDataProduct oProduct;
                        // The product string is matched to generalShipmentDataProduct by name,
                        // ignoring case. An unmatched name leaves oProduct at the enum's default
                        // value instead of raising an error.
                        Enum.TryParse(_sProduct, true, out oProduct);

                        ShipmentAddress oShipmentAddress = new ShipmentAddress();
                        ShipmentAddress oShipmentAddressSender = new ShipmentAddress();

                        // The recipient address is built from the order and the sender from the
                        // carrier settings. The carrier row's UseContactStreet, UseContactStreet2,
                        // UseName2 and CustomSender values steer both.
                        oShipmentAddress.InitAddress(oClientInfo, _iOrderID.ToString(),
                                                        oDepot["UseContactStreet"].lValue,
                                                        oDepot["UseContactStreet2"].lValue);

                        oShipmentAddressSender.InitAddressSender
                                (oClientInfo, oDepot["CustomSender"].lValue,
                                        oDepot["UseContactStreet"].lValue);

                        addressWithType oDPDShipmentAddress = oShipmentAddress.oGetDPDAddress(oClientInfo,
                                                                    oDepot["UseName2"].lValue);

                        addressWithType oDPDSenderAddress = oShipmentAddressSender.oGetDPDAddress(oClientInfo, 0);

                        // Weights are sent multiplied by 100 and rounded, and decimal.Round rounds
                        // halves to even, so 2.345 gives 234.5 and then 234. mpsWeight is flagged
                        // as specified only in the no-package case, because parcels otherwise
                        // carry their own weights.
                        generalShipmentData odGeneralShipmentData = new generalShipmentData
                        {
                            mpsCustomerReferenceNumber1 = sReferenceCol1,
                            mpsCustomerReferenceNumber2 = sReferenceCol2,
                            identificationNumber = _iOrderID.ToString(),
                            sendingDepot = sDepot,
                            product = oProduct,
                            mpsCompleteDelivery = false,
                            mpsWeight = (int)decimal.Round(decWeight * 100, 0),
                            mpsWeightSpecified = !bSinglePackage,
                            sender = oDPDSenderAddress,
                            recipient = oDPDShipmentAddress
                        };

                        oShipmentServiceData.generalShipmentData = odGeneralShipmentData;

                        // One parcel is built per package row, in recordset order, into an array
                        // sized from RecordCount. Filling starts at the first row because nothing
                        // has moved the recordset since the query.
                        if (bSinglePackage)
                        {
                            parcel[] oParcels = new parcel[rsSalesOrderPackage.RecordCount];
                            int i = 0;
                            while (!rsSalesOrderPackage.EOF)
                            {
                                // The hazardous Specified flag equals the value, so that element
                                // is only included when the order counts as hazardous.
                                oParcels[i] = new parcel
                                {
                                    customerReferenceNumber1 = sReferenceCol1,
                                    customerReferenceNumber2 = sReferenceCol2,
                                    weight = (int)decimal.Round(rsSalesOrderPackage["TotalWeight"].cValue * 100, 0),
                                    weightSpecified = true,
                                    volume = rsSalesOrderPackage["Volume"].lValue,
                                    volumeSpecified = true,
                                    hazardousLimitedQuantities = bHazardousOrder,
                                    hazardousLimitedQuantitiesSpecified = bHazardousOrder
                                };

                                rsSalesOrderPackage.MoveNext();
                                i = i + 1;
                            }

                            oShipmentServiceData.parcels = oParcels;
                        }
                        else
                        {
                            // Without package rows a single parcel carries the order weight and no
                            // volume.
                            parcel[] oParcels = new parcel[1];

                            oParcels[0] = new parcel
                            {
                                weight = (int)decimal.Round(decWeight * 100, 0),
                                weightSpecified = true,
                                hazardousLimitedQuantities = bHazardousOrder,
                                hazardousLimitedQuantitiesSpecified = bHazardousOrder
                            };

                            oShipmentServiceData.parcels = oParcels;
                        }

                        // saturdayDeliverySpecified is always true, so the Saturday flag is sent
                        // even when it is false.
                        productAndServiceData odProductAndServiceData = new productAndServiceData
                        {
                            orderType = productAndServiceDataOrderType.consignment,
                            saturdayDelivery = bSaturday,
                            saturdayDeliverySpecified = true
                        };

                        notification notification = null;

                        // Predict is requested only when the carrier's PredictType is above 0 and
                        // the product is not flagged NoPredict. It is attached only if the
                        // returned notification has a value.
                        if ((oDepot["PredictType"].lValue > 0) && !bPacketPredict)
                        {
                            notification = Tools.oGetDPDNotification(oClientInfo, oDepot, oDPDShipmentAddress);
                        }

                        if (notification != null)
                        {
                            if (notification.value.bIsNotNullOrEmpty())
                            {
                                odProductAndServiceData.predict = notification;
                            }
                        }

                        oShipmentServiceData.productAndServiceData = odProductAndServiceData;

                        oStoreOrders.order[iRecords - 1] = oShipmentServiceData;

                        storeOrdersResponse oStoreOrdersResponse = new storeOrdersResponse();
                        // Exceptions from the call go to the item's catch; faults returned inside
                        // a response are handled per shipmentResponse below.
                        oStoreOrdersResponse = oShipmentService.storeOrders(oStoreOrders);

                        foreach (shipmentResponse oShipmentResponse in oStoreOrdersResponse.orderResult.shipmentResponses)
                        {
                            // A response without faults counts as success; the else branch logs
                            // each fault.
                            if (oShipmentResponse.faults == null)
                            {
                                // identificationNumber is the order ID set in generalShipmentData,
                                // so order 1234 gives DPD_1234_OrderPDF.pdf, stored against that
                                // order. The PDF content is the output of the whole orderResult.
                                Tools.gCreatePDF(oClientInfo, "DPD_" + oShipmentResponse.identificationNumber + "_OrderPDF.pdf",
                                "Paketschein von DPD " + DateTime.Now.ToString(),
                                oStoreOrdersResponse.orderResult.output.content, oShipmentResponse.identificationNumber.glCInt());

                                // The package recordset is rewound with MoveFirst because building
                                // the parcels left it at EOF.
                                if (bSinglePackage)
                                {
                                    //TrackingID per Position schreiben
                                    rsSalesOrderPackage.MoveFirst();
                                    while (!rsSalesOrderPackage.EOF)
                                    {
                                        // parcelInformation is indexed by the recordset's
                                        // AbsolutePosition, which ties each returned label number
                                        // and dpdReference to the package row in the order the
                                        // parcels were sent.
                                        DataMethods2.glDBExecute(oClientInfo, "UPDATE tdSalesOrderPackages SET " +
                                                    "ShipmentDate = " + DateTime.Now.gsDateTime2Sql() + "," +
                                                    "TrackingID = " + oShipmentResponse.parcelInformation[rsSalesOrderPackage.AbsolutePosition].parcelLabelNumber.gs2Sql() + ", " +
                                                    "ShipmentID= " + oShipmentResponse.parcelInformation[rsSalesOrderPackage.AbsolutePosition].dpdReference.gs2Sql() +
                                                    " WHERE PackageID=" + rsSalesOrderPackage["PackageID"].lValue + " " +
                                                    "AND SalesOrderID=" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber));


                                        Tools.bWriteCarrierLog(oClientInfo, oShipmentResponse.identificationNumber,
                                                                Dictionary.gsTranslate(oClientInfo, rsSalesOrderPackage["PackageTypeDesc"] + " Paketschein erstellt"),
                                                                "", "DPD", false,
                                                                oShipmentResponse.parcelInformation[rsSalesOrderPackage.AbsolutePosition].parcelLabelNumber,
                                                                sProductDesc, rsSalesOrderPackage["PackageTypeDesc"].sValue);
                                        // tdDeliveries gets a row only if the order has none yet,
                                        // so with several packages the first package processed
                                        // supplies its TrackingID.
                                        if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdDeliveries",
                                                                "OrderID=" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber)))
                                        {
                                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdDeliveries (OrderID,TransferType,TransferDate,ChangeUser, TrackingID,TransferFormat) " +
                                                                                    "VALUES (" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber) + ",0,Getdate(),'SY001'," +
                                                                                    oShipmentResponse.parcelInformation[rsSalesOrderPackage.AbsolutePosition].parcelLabelNumber.gs2Sql() + ",'DPD') ");
                                        }
                                        rsSalesOrderPackage.MoveNext();
                                    }

                                    //TrackingID Auftrag schreiben nur wenn nur ein Paket
                                    if (rsSalesOrderPackage.RecordCount == 1)
                                    {
                                        // Only a one-package order also stores its label on
                                        // tdSalesOrders. It then inserts the tdDeliveries row if
                                        // still missing, or updates it with the label, format DPD
                                        // and the current date; multi-package orders keep tracking
                                        // only per package.
                                        DataMethods2.glDBExecute(oClientInfo, "UPDATE tdSalesOrders SET " +
                                                    "ParcelTrackingNumber = " + oShipmentResponse.parcelInformation[0].parcelLabelNumber.gs2Sql() +
                                                    " WHERE OrderID = " + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber));

                                        if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdDeliveries",
                                                                                "OrderID=" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber)))
                                        {
                                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdDeliveries (OrderID,TransferType,TransferDate,ChangeUser, TrackingID,TransferFormat) " +
                                                                                    "VALUES (" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber) + ",0,Getdate(),'SY001'," +
                                                                                    oShipmentResponse.parcelInformation[0].parcelLabelNumber.gs2Sql() + ",'DPD') ");
                                        }
                                        else
                                        {
                                            DataMethods2.glDBUpdate(oClientInfo, "tdDeliveries",
																					"TrackingID=" + oShipmentResponse.parcelInformation[0].parcelLabelNumber.gs2Sql() +
                                                                                    ",TransferFormat='DPD',TransferDate=Getdate()",
                                                                                    "OrderID=" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber));
                                        }                                       
                                    }
                                }
                                else
                                {
                                    // Without package rows, the first parcel's label number
                                    // becomes the order's ParcelTrackingNumber and the
                                    // tdDeliveries TrackingID, inserted or updated.
                                    DataMethods2.glDBExecute(oClientInfo, "UPDATE tdSalesOrders SET " +
                                                    "ParcelTrackingNumber = " + oShipmentResponse.parcelInformation[0].parcelLabelNumber.gs2Sql() +
                                                    " WHERE OrderID = " + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber));

                                    if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdDeliveries",
                                                                                "OrderID=" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber)))
                                    {
                                        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdDeliveries (OrderID,TransferType,TransferDate,ChangeUser, TrackingID,TransferFormat) " +
                                                                                "VALUES (" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber) + ",0,Getdate(),'SY001'," +
                                                                                oShipmentResponse.parcelInformation[0].parcelLabelNumber.gs2Sql() + ",'DPD') ");
                                    }
                                    else
                                    {
                                        DataMethods2.glDBUpdate(oClientInfo, "tdDeliveries",
																				"TrackingID=" + oShipmentResponse.parcelInformation[0].parcelLabelNumber.gs2Sql() +
                                                                                ",TransferFormat='DPD',TransferDate=Getdate()",
                                                                                "OrderID=" + DataTypeFunctions.glCInt(oShipmentResponse.identificationNumber));
                                    }

                                    Tools.bWriteCarrierLog(oClientInfo, oShipmentResponse.identificationNumber, Dictionary.gsTranslate(oClientInfo, "Paketschein erstellt"),
                                                            "", "DPD", false, oShipmentResponse.parcelInformation[0].parcelLabelNumber,
                                                            sProductDesc, "");
                                }
                            }
                            else
                            {
                                //Protokoll
                                foreach (faultCodeType FaultCodeType in oShipmentResponse.faults)
                                {
                                    // Each fault is logged with its code under the order number
                                    // and added to oErrors with a translated message.
                                    Tools.bWriteCarrierLog(oClientInfo, oShipmentResponse.identificationNumber, FaultCodeType.message, FaultCodeType.faultCode, "DPD", true, "", "", "", "");
                                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Übertragung zu DPD für ") + " " +
                                                        oShipmentResponse.identificationNumber + " " +
                                                        Dictionary.gsTranslate(oClientInfo, " ist abgebrochen mit Meldung: ") + Environment.NewLine + FaultCodeType.message);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // DPDErrorObject fills T with the exception text, which is logged against
                        // the raw item text, such as "1234 5", and reported through oErrors.
                        string T = "";
                        DPDException CE = new DPDException();
                        CE.DPDErrorObject(ref e, ref T);
                        Tools.bWriteCarrierErrorLog(oClientInfo, item.ToString(), T, "", "DPD");
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Übertragung zu DPD für") + " " + item.ToString() + " " +
                                                Dictionary.gsTranslate(oClientInfo, "ist abgebrochen mit Meldung: ") + Environment.NewLine + T);
                    }
                }
            }
            else
            {
                Tools.bWriteCarrierErrorLog(oClientInfo, "", "Kein gültiges DPD Authorisierungstoken vorhanden", "", "DPD");
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, " Kein gültiges DPD Authorisierungstoken vorhanden"));
            }

            // The result is "OK" in every case; failures are visible only through
            // oClientInfo.oErrors and the carrier log.
            return "OK";
        }

        /// <summary>
        /// A name starting with "$" has every "$" removed and is looked up as a column of the
        /// order's tdSalesOrders row, so "$OrderNumber" returns that order's OrderNumber. Names
        /// without a leading "$" are returned unchanged.
        /// </summary>
        private string msReplaceDataCodes(ClientInfo oClientInfo, string sFieldName, string sOrderID)
        {
            if (sFieldName.StartsWith("$"))
            {
                Recordset rsSalesOrder = DataMethods.grsGetDBRecordsetCache(oClientInfo,
                                                        "*", "tdSalesOrders",
                                                        "OrderID=" + DataTypeFunctions.glCInt(sOrderID),
                                                        "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                string _sReferenceCol = sFieldName.Replace("$", "");
                sFieldName = "";

                foreach (Field oField in rsSalesOrder.Fields)
                {
                    // Column names are compared with ==, so the match is case-sensitive.
                    if (_sReferenceCol == oField.Name)
                    {
                        sFieldName = rsSalesOrder[_sReferenceCol].sValue;
                        break;
                    }
                }

                // An empty result is logged as an unknown data code and returned as "". It arises
                // from a column that doesn't exist or one whose value is empty.
                if (sFieldName == "")
                {
                    Tools.bWriteCarrierErrorLog(oClientInfo, sOrderID,
                                                    Dictionary.gsTranslate(oClientInfo, "Referenz Datacode <b>" + _sReferenceCol + "</b> ist nicht bekannt"),
                                                    "ERROR", "DPD");
                }
            }

            return sFieldName;
        }

    }
}
