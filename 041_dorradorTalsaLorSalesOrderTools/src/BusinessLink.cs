/*
 * Sends a purchase order to a supplier over a business link, and turns such an incoming order into
 * a sales order on the receiving system. gbSendPurchaseOrder loads the order and checks it. It
 * adds the supplier's reference number as CustomerNumber, the project number, unit or product
 * EANs, and variant EANs and descriptions. It records the thread's culture name, serializes the
 * order to XML and sends it. gbRequestPurchaseOrder reads exactly those added properties back from
 * the XML to find the customer, products and variants, builds a new offer or order, saves it and
 * optionally creates a task.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.OrderTools;
using dorrador.TalsaLor.Purchase.Orders;
using System.Globalization;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.Sales.OrderTools
{
    /// <summary>
    /// Verkaufsbelege per Business-Link verarbeiten
    /// </summary>
    public class BusinessLink
    {
		#region CODE-BEREICH: OFFENE PUBLIC-FUNKTIONEN


        #region gbSendPurchaseOrder() - Sende Bestellung

        /// <summary>
        /// Übermittelt einen Einkaufsbeleg an einen Geschäftspartner
        /// </summary>
        /// <param name="oClientInfo">ClientInfo</param>
        /// <param name="lOrderID">OrderID</param>
        /// <param name="sResult">Fehlertext</param>
        /// <returns></returns>
        public static bool gbSendPurchaseOrder(ClientInfo oClientInfo, int lOrderID, ref string sResult)
        {
            string sParams, sData, sCustomerNumber, sEANCode, sProjectExternalNumber;
            int lProductID, lSupplierID, lState;
            bool bOK;

            // The order starts empty and is filled only by gbLoad below.
            Purchase.Orders.PurchaseOrder oOrder = new Purchase.Orders.PurchaseOrder();

            // An ID of 0 means no order was chosen, so the method returns before any database
            // access.
            if (lOrderID == 0)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie einen Beleg zum Übertragen aus.");
                return false;
            }

            if (!oOrder.gbLoad(oClientInfo, lOrderID, false))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs.");
                return false;
            }

            // Only order types with initials PA or BE can be sent. The receiving method repeats
            // this check and turns PA into an offer and BE into an order.
            sData = oOrder.oMember.get_sProp("OrderTypeInitials");
            if (sData != "PA" && sData != "BE")
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Die Übergabe dieser Belegart wird nicht unterstützt.");
                return false;
            }

            // The state is read from tdPurchaseOrders rather than from the loaded object. A
            // missing row yields the default 0, so it is rejected the same way as states 0 and 2.
            lState = DataMethods.glGetDBValue(oClientInfo, "OrderState", "tdPurchaseOrders", "OrderID=" + lOrderID, 0);
            if (lState == 0 || lState == 2)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Bitte verarbeiten Sie den Beleg vor dem Aufruf dieser Funktion.");
                return false;
            }

            // The supplier ID selects both the business link target and the reference number
            // looked up next.
            lSupplierID = oOrder.oMember.get_lProp("SupplierID");

            // Kundennummer (als Referenz) des Lieferanten ermitteln
            sCustomerNumber = DataMethods.gsGetDBValue(oClientInfo, "ReferenceNumber", "tdSuppliers", "SupplierID=" + lSupplierID, "");
            // The supplier's ReferenceNumber travels as CustomerNumber. The receiver looks up its
            // tdCustomers row by this value, so an empty reference makes the receiving side fail.
            oOrder.oMember.set_Prop("CustomerNumber", sCustomerNumber);

            // A project number is added only when the order is linked to a project. The receiver
            // appends it to the sales order's reference text.
            if (oOrder.oMember.get_lProp("ProjectID") != 0)
            {
                sProjectExternalNumber = DataMethods.gsGetDBValue(oClientInfo, "ProjectNumber", "tdProjects", "ProjectID=" + oOrder.oMember.get_lProp("ProjectID"), "");
                oOrder.oMember.set_Prop("ProjectNumber", sProjectExternalNumber);
            }

            // Individuelle Daten überschreiben
            foreach (PurchaseOrderPos oPos in oOrder.Positions)
            {
                // Positions without a product (ID 0) are sent without any EAN or variant changes.
                lProductID = oPos.oMember.get_lProp("ProductID");
                if (lProductID != 0)
                {
                    // Allgemeinen Artikel-EAN setzen
                    sEANCode = DataMethods.gsGetDBValue(oClientInfo, "UnitEANNumber", "tdProductUnits", "ProductID=" + lProductID + " AND Unit=" + DataTools.gsStr2Sql(oPos.oMember.get_sProp("Unit")), "");
                    // The EAN of the position's unit in tdProductUnits is preferred. Only when it
                    // is empty is the product's general EAN from tdProducts used.
                    if (sEANCode.bIsNullOrEmpty()) sEANCode = DataMethods.gsGetDBValue(oClientInfo, "EANNumber", "tdProducts", "ProductID=" + lProductID, "");

                    // When both lookups are empty, ProductEAN keeps whatever value the position
                    // already had.
                    if (sEANCode.bIsNotNullOrEmpty()) oPos.oMember.set_Prop("ProductEAN", sEANCode);

                    // Variante evtl. aus dem Hauptprodukt ermitteln
                    foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                    {
                        lProductID = oVar.oMember.get_lProp("VariantID");
                        // The ID returned by StockVariant.glGetMainVariantID for the position's
                        // product and the variant replaces the variant ID for the lookups below.
                        // When it returns 0, the variant is sent unchanged.
                        lProductID = StockVariant.glGetMainVariantID(oClientInfo, oPos.oMember.get_lProp("ProductID"), lProductID);
                        if (lProductID != 0)
                        {
                            // The same order of lookups as for products applies: first the EAN of
                            // the variant in the position's unit, then the variant's general EAN.
                            sEANCode = DataMethods.gsGetDBValue(oClientInfo, "UnitEANNumber", "tdProductUnitVariants", "VariantID=" + lProductID + " AND Unit=" + DataTools.gsStr2Sql(oPos.oMember.get_sProp("Unit")), "");
                            if (sEANCode.bIsNullOrEmpty()) sEANCode = DataMethods.gsGetDBValue(oClientInfo, "EANNumber", "tdProductVariants", "VariantID=" + lProductID, "");

                            if (sEANCode.bIsNotNullOrEmpty()) oVar.oMember.set_Prop("VariantEAN", sEANCode);

                            // sEANCode now holds the variant description. The receiver matches
                            // variants by VariantDesc when no EAN matches or EAN checks are off.
                            sEANCode = DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + lProductID, "");
                            if (sEANCode.bIsNotNullOrEmpty()) oVar.oMember.set_Prop("VariantDesc", sEANCode);
                        }
                    }
                }
            }

            // Current Culture-Name merken
            oOrder.oMember.set_Prop("BusinessLinkCultureName", System.Threading.Thread.CurrentThread.CurrentCulture.Name);

            // Beleg übertragen
            sParams = oOrder.sXmlOrder;

            // On failure, sResult keeps the text written by gbSendSupplierMethod. The order ID is
            // passed along with the XML.
            bOK = Main.BusinessLinks.gbSendSupplierMethod(oClientInfo, lSupplierID, "SendPurchaseOrder", sParams, lOrderID, 4000, ref sResult);

            // Success replaces any text in sResult with a fixed confirmation. Failure leaves the
            // error text as it is.
            if (bOK) sResult = Dictionary.gsTranslate(oClientInfo, "Der Beleg wurde erfolgreich übertragen.");

            #region Event-Aufruf

            // The event object carries the supplier, the XML, the order ID and the outcome, so
            // handlers can see exactly what was sent.
            DynamicObject oDyn = new DynamicObject();

            oDyn.set_Prop("SupplierID", lSupplierID);
            oDyn.set_Prop("XmlOrder", sParams);
            oDyn.set_Prop("OrderID", lOrderID);
            oDyn.set_Prop("OK", bOK);
            oDyn.set_Prop("Result", sResult);

            // The after-event is raised whether or not sending succeeded.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "BusinessLink", "SendPurchaseOrder", "", oDyn);

            // The returned outcome is taken back from the event object and defaults to false when
            // OK is missing. A handler can therefore change both the result and its message.
            bOK = oDyn.get_bProp("OK", false);
            sResult = oDyn.get_sProp("Result");

            #endregion

            return bOK;
        }

        #endregion

        #region gbRequestPurchaseOrder() - Abholen einer Bestellung

        /// <summary>
        /// Übernehme eine übermittelte Bestellung
        /// </summary>
        /// <param name="lRequestID">Request-ID aus tdBusinessLinkRequestJournal</param>
        /// <param name="oDyn">DynamicObject mit RecordID. EntityID und RequestData, wenn nicht vorhanden, werden diese Werte in tdBusinessLinkRequestJournal gesucht</param>
        /// <param name="sResult">Fehlerbeschreibung</param>
        public static bool gbRequestPurchaseOrder(ClientInfo oClientInfo, int lRequestID, DynamicObject oDyn, ref string sResult)
        {
            // This purchase order is never loaded from the database; it is filled only from the
            // received XML.
            Purchase.Orders.PurchaseOrder oPO = new Purchase.Orders.PurchaseOrder();
            // This is the sales order that is built up below and saved at the end.
            SalesOrder oSO = new SalesOrder();
            SalesOrderPos oSOpos;
            SalesOrderPosVar oSOposVar;
            int lCustomerID, lProductID, lVariantID;
            string sCustomerNumber, sSql, sTaskUser, sOrderType, sEANCode, sPosInfo, sPurchaseNumber, sXmlString;
            bool bCheckEAN, bCheckEANFirst;
            Recordset rs;

            // Without an event object, the parameters come from the journal row with lRequestID.
            // When an object is passed, as from BusinessLinkEvent.OnBefore, its Params, RecordID
            // and EntityID are used as given, and lRequestID is used only for the journal updates
            // after saving.
            if (oDyn == null)
            {
                oDyn = new DynamicObject();
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBusinessLinkRequestJournal", "RequestID=" + lRequestID);

                // No journal row for the request ID means there is nothing to process.
                if (rs.EOF)
                {
                    sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Aufrufparameter.");
                    return false;
                }

                // RequestData is stored under the key Params, which is the key the XML is read
                // from next.
                oDyn.set_Prop("Params", rs["RequestData"].sValue);
                oDyn.set_Prop("RecordID", rs["RecordID"].lValue);
                oDyn.set_Prop("EntityID", rs["EntityID"].lValue);

            }

            // All later checks work on the properties restored from this XML, including those
            // added by gbSendPurchaseOrder.
            if (!oPO.gbInitFromXml(oClientInfo, oDyn.get_sProp("Params"), false))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren des Belegs.");
                return false;
            }

            #region Artikelnummern in fremder Sprache im Auftrag wieder nummerisch machen

            // Quantity, Price and Discount of each position, and Quantity and BaseQuantity of each
            // variant, are read with get_cProp while the thread runs under the culture the sender
            // recorded. They are then written back as decimals. Afterwards the receiving culture
            // is set again.
            string sCultureName = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
            string sCurrCulture = oPO.oMember.get_sProp("BusinessLinkCultureName");
            // Nothing is converted when the sender recorded no culture or used the same one. An
            // unknown culture name makes the CultureInfo constructor throw, which leaves this
            // method by exception.
            if (sCurrCulture.bIsNotNullOrEmpty() && sCurrCulture != sCultureName)
            {
                CultureInfo newCI = new CultureInfo(sCurrCulture);
                System.Threading.Thread.CurrentThread.CurrentCulture = newCI;
                System.Threading.Thread.CurrentThread.CurrentUICulture = newCI;

                foreach (PurchaseOrderPos oPos in oPO.Positions)
                {
                    oPos.oMember.set_Prop("Quantity", oPos.oMember.get_cProp("Quantity", 0m));
                    oPos.oMember.set_Prop("Price", oPos.oMember.get_cProp("Price", 0m));
                    oPos.oMember.set_Prop("Discount", oPos.oMember.get_cProp("Discount", 0m));
                    foreach (PurchaseOrderPosVar oVar in oPos.Variants)
                    {
                        oVar.oMember.set_Prop("Quantity", oVar.oMember.get_cProp("Quantity", 0m));
                        oVar.oMember.set_Prop("BaseQuantity", oVar.oMember.get_cProp("BaseQuantity", 0m));
                    }
                }

                // The thread's culture and UI culture are set to the receiving culture name before
                // lookups and saving.
                newCI = new CultureInfo(sCultureName);
                System.Threading.Thread.CurrentThread.CurrentCulture = newCI;
                System.Threading.Thread.CurrentThread.CurrentUICulture = newCI;
            }

            #endregion

            // CustomerNumber is the supplier's reference number that gbSendPurchaseOrder wrote
            // into the order.
            sCustomerNumber = oPO.oMember.get_sProp("CustomerNumber");
            if (sCustomerNumber.bIsNullOrEmpty())
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Belegübermittlung: Kundennummer fehlt.");
                return false;
            }

            // CustomerID anhand CustomerNumber ermitteln
            lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "CustomerNumber=" + DataTools.gsStr2Sql(sCustomerNumber), 0);
            // glGetDBValue returns the default 0 when no customer has this number.
            if (lCustomerID == 0)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Belegübermittlung: Kundennummer kann nicht zugeordnet werden.");
                return false;
            }

            // The link identified by RecordID and EntityID must accept SendPurchaseOrder before
            // the order type is checked.
            if (!Main.BusinessLinks.gbAcceptPermissions(oClientInfo, oDyn.get_lProp("RecordID", 0), oDyn.get_lProp("EntityID", 0), "SendPurchaseOrder", "*"))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler bei der Belegübermittlung: Übergabe ist nicht freigeschaltet.");
                return false;
            }

            // PA orders need the PurchaseOffers process permission and BE orders need
            // PurchaseOrders. Any other type is rejected before anything is created.
            sOrderType = oPO.oMember.get_sProp("OrderTypeInitials");
            if (sOrderType != "PA" && sOrderType != "BE")
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Die Übergabe dieser Belegart wird nicht unterstützt.");
                return false;
            }
            else
            {
                if (sOrderType == "PA")
                {
                    if (!Main.BusinessLinks.gbProcessPermissions(oClientInfo, oDyn.get_lProp("RecordID", 0), oDyn.get_lProp("EntityID", 0), "SendPurchaseOrder", "PurchaseOffers"))
                    {
                        sResult = Dictionary.gsTranslate(oClientInfo, "Die Übergabe dieser Belegart ist für diese Kennung nicht erlaubt.");
                        return false;
                    }
                }
                else if (sOrderType == "BE")
                {
                    if (!Main.BusinessLinks.gbProcessPermissions(oClientInfo, oDyn.get_lProp("RecordID", 0), oDyn.get_lProp("EntityID", 0), "SendPurchaseOrder", "PurchaseOrders"))
                    {
                        sResult = Dictionary.gsTranslate(oClientInfo, "Die Übergabe dieser Belegart ist für diese Kennung nicht erlaubt.");
                        return false;
                    }
                }
            }

            // PA becomes an OfferOrder. Every other type reaching this point, which here can only
            // be BE, becomes an OrderOrder.
            oSO.gbNew(oClientInfo);
            if (sOrderType == "PA") oSO.gbInitOrderType(oClientInfo, (int)Orders.PublicEnums.wfEnumSalesOrderType.OfferOrder);
            else oSO.gbInitOrderType(oClientInfo, (int)Orders.PublicEnums.wfEnumSalesOrderType.OrderOrder);

            // A failing customer assignment stops processing before any position is built.
            if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSO, lCustomerID))
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen des Kunden.");
                return false;
            }

            // The SA and PA fields are written after gbSetCustomer. Whatever it placed in them is
            // therefore replaced by the purchase order's values, including empty ones.
            oSO.oMember.set_Prop("SAName1", oPO.oMember.get_sProp("SAName1"));
            oSO.oMember.set_Prop("SAName2", oPO.oMember.get_sProp("SAName2"));
            oSO.oMember.set_Prop("SAStreet", oPO.oMember.get_sProp("SAStreet"));
            oSO.oMember.set_Prop("SAStreet2", oPO.oMember.get_sProp("SAStreet2"));
            oSO.oMember.set_Prop("SACity", oPO.oMember.get_sProp("SACity"));
            oSO.oMember.set_Prop("SAPostalCode", oPO.oMember.get_sProp("SAPostalCode"));
            oSO.oMember.set_Prop("SACountry", oPO.oMember.get_sProp("SACountry"));

            oSO.oMember.set_Prop("PAName1", oPO.oMember.get_sProp("PAName1"));
            oSO.oMember.set_Prop("PAName2", oPO.oMember.get_sProp("PAName2"));
            oSO.oMember.set_Prop("PAStreet", oPO.oMember.get_sProp("PAStreet"));
            oSO.oMember.set_Prop("PAStreet2", oPO.oMember.get_sProp("PAStreet2"));
            oSO.oMember.set_Prop("PACity", oPO.oMember.get_sProp("PACity"));
            oSO.oMember.set_Prop("PAPostalCode", oPO.oMember.get_sProp("PAPostalCode"));
            oSO.oMember.set_Prop("PACountry", oPO.oMember.get_sProp("PACountry"));

            oSO.oMember.set_Prop("DeliveryDate", oPO.oMember.get_sProp("DeliveryDate"));

            // The sender's order number becomes the reference text. A project number is appended
            // after a dash, and the result is cut to 30 characters.
            oSO.oMember.set_Prop("ReferenceText", oPO.oMember.get_sProp("OrderNumber"));

            // Evtl. Projektnummer in Referenztext setzen
            if (oPO.oMember.get_sProp("ProjectNumber").bIsNotNullOrEmpty()) oSO.oMember.set_Prop("ReferenceText", StringFunctions.Left(oSO.oMember.get_sProp("ReferenceText") + "-" + oPO.oMember.get_sProp("ProjectNumber"), 30));

            // Positionen
            bCheckEAN = Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "BusinessLinkPosCheckEAN", false, 0, 0);
            // These two properties control where EAN lookups happen relative to the product number
            // lookups below.
            bCheckEANFirst = Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "BusinessLinkPosCheckEANFirst", false, 0, 0);

            // Each purchase position becomes one sales position, in the same order. A failure at
            // any position returns before the sales order is saved.
            foreach (PurchaseOrderPos oPOpos in oPO.Positions)
            {
                oSOpos = new SalesOrderPos();
                // The purchase position type is cast directly to the sales position type, so both
                // must use the same numbers.
                oSOpos.gbNew(oClientInfo, (Orders.PublicEnums.wfEnumSalesPosTypes)oPOpos.oMember.get_lProp("PosType"));
                oSOpos.oMember.set_Prop("PosNumber", oPOpos.oMember.get_sProp("PosNumber"));

                // Only product positions need lookups. All other types just copy names, texts,
                // price and discount.
                if (oPOpos.oMember.get_lProp("PosType") == (int)Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct)
                {
                    // EAN prüfen
                    lProductID = 0;
                    // The lookup order is: EAN (unit EAN first, then product EAN) if
                    // BusinessLinkPosCheckEANFirst is set, then ProductNumber equal to the
                    // position's PurchaseNumber, then EAN again if BusinessLinkPosCheckEAN is set,
                    // then ProductNumber equal to ProductNumber. With both properties off, a
                    // position with PurchaseNumber A-1 and ProductNumber 77 is looked up as
                    // product A-1 and then as 77.
                    sEANCode = oPOpos.oMember.get_sProp("ProductEAN");
                    if (bCheckEANFirst && sEANCode.bIsNotNullOrEmpty())
                    {
                        // Gebinde-EANs sind bevorzugt
                        lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProductUnits", "UnitEANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                        if (lProductID == 0) lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "EANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                    }

                    if (lProductID == 0) lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(oPOpos.oMember.get_sProp("PurchaseNumber")), 0);

                    if (lProductID == 0 && bCheckEAN && sEANCode.bIsNotNullOrEmpty())
                    {
                        // Gebinde-EANs sind bevorzugt
                        lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProductUnits", "UnitEANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                        if (lProductID == 0) lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "EANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                    }

                    if (lProductID == 0) lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(oPOpos.oMember.get_sProp("ProductNumber")), 0);

                    // The error names the position. For example, Name1 Schraube, EAN X and
                    // PurchaseNumber A-1 give " Schraube  (EAN: X, Bestellnummer: A-1)", with the
                    // label translated.
                    if (lProductID == 0)
                    {
                        sPosInfo = "";
                        if (sEANCode.bIsNotNullOrEmpty()) sPosInfo += "EAN: " + sEANCode;

                        if (oPOpos.oMember.get_sProp("PurchaseNumber").bIsNotNullOrEmpty())
                        {
                            if (sPosInfo.bIsNotNullOrEmpty()) sPosInfo += ", ";
                            sPosInfo += Dictionary.gsTranslate(oClientInfo, "Bestellnummer") + ": " + oPOpos.oMember.get_sProp("PurchaseNumber");
                        }

                        if (sPosInfo.bIsNotNullOrEmpty()) sPosInfo = " (" + sPosInfo + ")";

                        sPosInfo = " " + oPOpos.oMember.get_sProp("Name1") + " " + sPosInfo;

                        sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Artikels $1.").Replace("$1", sPosInfo);
                        return false;
                    }

                    // The same position description is built when the product is found but cannot
                    // be set on the sales position.
                    if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, oSO, oSOpos, lProductID, true))
                    {
                        sPosInfo = "";
                        if (sEANCode.bIsNotNullOrEmpty()) sPosInfo += "EAN: " + sEANCode;

                        if (oPOpos.oMember.get_sProp("PurchaseNumber").bIsNotNullOrEmpty())
                        {
                            if (sPosInfo.bIsNotNullOrEmpty()) sPosInfo += ", ";
                            sPosInfo += Dictionary.gsTranslate(oClientInfo, "Bestellnummer") + ": " + oPOpos.oMember.get_sProp("PurchaseNumber");
                        }

                        if (sPosInfo.bIsNotNullOrEmpty()) sPosInfo = " (" + sPosInfo + ")";

                        sPosInfo = " " + oPOpos.oMember.get_sProp("Name1") + " " + sPosInfo;

                        sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen des Artikels $1.").Replace("$1", sPosInfo);
                        return false;
                    }

                    // The unit is set after the product, and its result is not checked. For
                    // product positions, only quantity, text and delivery date are copied; Price
                    // and Discount are not.
                    SalesOrderPosMethods.gbSetProductUnit(oClientInfo, oSO, oSOpos, oPOpos.oMember.get_sProp("Unit"));
                    oSOpos.oMember.set_Prop("Quantity", oPOpos.oMember.get_cProp("Quantity", 0m));
                    oSOpos.oMember.set_Prop("PosText", oPOpos.oMember.get_sProp("PosText"));
                    oSOpos.oMember.set_Prop("DeliveryDate", oPOpos.oMember.get_sProp("DeliveryDate"));

                    // When PurchaseProductPosTexts is non-zero, the names sent by the buyer
                    // replace the names that came with the product.
                    if (Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseProductPosTexts", 0) != 0)
                    {
                        oSOpos.oMember.set_Prop("Name1", oPOpos.oMember.get_sProp("Name1"));
                        oSOpos.oMember.set_Prop("Name2", oPOpos.oMember.get_sProp("Name2"));
                    }

                    // Übergebene Variantenpositionen auffüllen
                    foreach (PurchaseOrderPosVar oPOposVar in oPOpos.Variants)
                    {
                        // Each variant lookup is limited to lProductID. The order is: EAN if
                        // BusinessLinkPosCheckEANFirst is set, then VariantDesc, then EAN if
                        // BusinessLinkPosCheckEAN is set. EAN checks try the unit variant table
                        // first.
                        lVariantID = 0;

                        // EAN prüfen
                        if (bCheckEANFirst)
                        {
                            // ... zuerst immer EAN prüfen
                            sEANCode = oPOposVar.oMember.get_sProp("VariantEAN");
                            if (sEANCode.bIsNotNullOrEmpty())
                            {
                                lVariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductUnitVariants", "ProductID=" + lProductID + " AND UnitEANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                                if (lVariantID == 0) lVariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + lProductID + " AND EANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                            }
                        }

                        if (lVariantID == 0)
                        {
                            // ... dann erst Variantenbezeichnung
                            sPurchaseNumber = oPOposVar.oMember.get_sProp("VariantDesc");
                            if (sPurchaseNumber.bIsNotNullOrEmpty()) lVariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + lProductID + " AND VariantDesc=" + DataTools.gsStr2Sql(sPurchaseNumber), 0);
                        }

                        if (lVariantID == 0 && bCheckEAN)
                        {
                            // ... am Ende wieder EAN
                            sEANCode = oPOposVar.oMember.get_sProp("VariantEAN");
                            if (sEANCode.bIsNotNullOrEmpty())
                            {
                                lVariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductUnitVariants", "ProductID=" + lProductID + " AND UnitEANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                                if (lVariantID == 0) lVariantID = DataMethods.glGetDBValue(oClientInfo, "VariantID", "tdProductVariants", "ProductID=" + lProductID + " AND EANNumber=" + DataTools.gsStr2Sql(sEANCode), 0);
                            }
                        }

                        // A variant that matches nothing is left out without an error, unlike an
                        // unmatched product.
                        if (lVariantID != 0)
                        {
                            oSOposVar = new SalesOrderPosVar();
                            oSOposVar.oMember.set_Prop("VariantID", lVariantID);
                            oSOposVar.oMember.set_Prop("Quantity", oPOposVar.oMember.get_cProp("Quantity", 0m));
                            oSOposVar.oMember.set_Prop("BaseQuantity", oPOposVar.oMember.get_cProp("BaseQuantity", 0m));
                            oSOpos.Variants.Add(oSOposVar);
                        }
                    }

                    
                }
                else
                {
                    // Non-product positions take no quantity; they take names, text, price and
                    // discount.
                    oSOpos.oMember.set_Prop("PosNumber", oPOpos.oMember.get_sProp("PosNumber"));
                    oSOpos.oMember.set_Prop("Name1", oPOpos.oMember.get_sProp("Name1"));
                    oSOpos.oMember.set_Prop("Name2", oPOpos.oMember.get_sProp("Name2"));
                    oSOpos.oMember.set_Prop("PosText", oPOpos.oMember.get_sProp("PosText"));
                    oSOpos.oMember.set_Prop("Price", oPOpos.oMember.get_cProp("Price", 0m));
                    oSOpos.oMember.set_Prop("Discount", oPOpos.oMember.get_cProp("Discount", 0m));
                }

                // The position is added only after all its fields and variants are set.
                oSO.Positions.bAdd(oSOpos);
            }

            #region Before-Event vor Speichern aufrufen

            // Handlers of the before-save event get the sales order, the source purchase order and
            // the call parameters, and can change the sales order before it is saved. The event's
            // return value is not used.
            DynamicObject oDyn2 = new DynamicObject();

            oDyn2.set_Prop("Order", oSO);
            oDyn2.set_Prop("PurchaseOrder", oPO);
            oDyn2.set_Prop("CallParams", oDyn);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "BusinessLinkOrder", "Save", "", oDyn2);

            #endregion

            // From here on lCustomerID holds the ID returned for the saved sales order, where 0
            // means saving failed. It is used as the journal reference and in the task command.
            lCustomerID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSO, true);
            if (lCustomerID == 0)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern des Belegs: ") + oSO.oMember.get_sProp("Message");
                return false;
            }

            // The journal row for lRequestID is linked to the new sales order.
            Main.BusinessLinks.gbUpdateRequestJournal(oClientInfo, lRequestID, "ReferenceID", lCustomerID.ToString());
            Main.BusinessLinks.gbUpdateRequestJournal(oClientInfo, lRequestID, "ReferenceEntityID", "3000");

            // Task erzeugen
            sTaskUser = Main.BusinessLinks.gsGetTaskUser(oClientInfo, oDyn.get_lProp("RecordID"), oDyn.get_lProp("EntityID"), "SendPurchaseOrder");
            // A task is created only when a task user is configured for the link. That user is
            // stored as both owner and creator. The command points to the order, for example
            // SalesOrders;1234 for order ID 1234.
            if (sTaskUser.bIsNotNullOrEmpty())
            {
                sXmlString = Dictionary.gsTranslate(oClientInfo, "Neuer Beleg aus Business-Link: ") + oSO.oMember.get_sProp("OrderNumber");

                sSql = "INSERT INTO tsTasks(" +
                    "TaskID," +
                    "TaskDesc," +
                    "UserName," +
                    "CreatorName," +
                    "TaskDate," +
                    "TaskCycle," +
                    "TaskType," +
                    "TaskCommand," +
                    "CreationDate)" +

                    " VALUES( " + RecordID.glGetNextRecordID(oClientInfo, "tsTasks") +
                    "," + DataTools.gsStr2Sql(sXmlString) +
                    "," + DataTools.gsStr2Sql(sTaskUser) +
                    "," + DataTools.gsStr2Sql(sTaskUser) +
                    "," + DataTools.gsDateTime2Sql(DateTime.Now) +
                    ",0" +
                    ",2" +
                    ",'SalesOrders;" + lCustomerID.ToString() + "'," +
                    DataTools.gsDateTime2Sql(DateTime.Now) +
                    ")";

                // The insert's result is not checked, so the method returns true once the order is
                // saved.
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }

            return true;
        }
        #endregion


        #endregion
    }
}
