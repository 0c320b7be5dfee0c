/*
 * Creates price requests to suppliers as a server process. bGetItemList selects the suppliers of
 * one price request as work items. For each supplier, bProcessItem builds one purchase order of
 * type PriceRequest filled with the request's products, saves it, optionally queues it for
 * printing and records it in the price request journal. Products, request suppliers and product
 * suppliers come from tdPriceRequestProducts, tdPriceRequestSuppliers and tdProductSuppliers. The
 * open and close hooks do nothing and report success.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.PrintServices;
using wfPurchaseOrders = dorrador.TalsaLor.Purchase.Orders;

namespace dorrador.TalsaLor.Purchase.OrderTools
{
    public class PriceRequestProcess : IServerProcess
    {
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            
            FastRecordset frs;
            FastString sbItemIDs = new FastString(); ;
            bool bfirst = true;
            int lRequestID, lAdd, lQuantityBehaviour;
            string sTables, sFields, sWhereClause = "";
            string[] vntParams = sParams.Split(';');
            

            // Exactly three semicolon-separated values are required: request ID, supplier
            // selection mode and quantity behaviour. Any other count records a translated error
            // and fails the item list.
            if (vntParams.Length != 3)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei Übermittlung der Prozessparameter."));
                return false;
            }
            lRequestID = DataTypeFunctions.glCInt(vntParams[0]);
            lAdd = DataTypeFunctions.glCInt(vntParams[1]);
            lQuantityBehaviour = DataTypeFunctions.glCInt(vntParams[2]);

            sFields = "distinct S.SupplierID";
            sTables = DBTables.tdSuppliers + " S";

            // Mode 0 takes suppliers that deliver any product of the request, mode 1 only
            // suppliers listed on the request, and mode 2 the union of both. Any other value adds
            // no join and no condition.
            switch (lAdd)
            {
                case 0:
                    sTables += " INNER JOIN tdProductSuppliers PS ON PS.SupplierID=S.SupplierID";
                    sWhereClause = DataTools.gsClauseAnd(sWhereClause, $"PS.ProductID IN (Select ProductID FROM tdPriceRequestProducts PRP WHERE PRP.RequestID=" + lRequestID.ToString() + ")"); 
                    break;
                case 1:
                    sTables += " INNER JOIN tdPriceRequestSuppliers PRS ON PRS.SupplierID=S.SupplierID";
                    sWhereClause ="PRS.RequestID="+ lRequestID.ToString();
                    break;
                case 2:
                    string sSupplierQuery = "S.SupplierID IN (SELECT SupplierID FROM tdPriceRequestSuppliers WHERE RequestID="+lRequestID.ToString() +") OR S.SupplierID IN (SELECT SupplierID FROM tdProductSuppliers WHERE ProductID IN (Select ProductID FROM tdPriceRequestProducts PRP WHERE PRP.RequestID="+lRequestID.ToString() +"))";
                    sWhereClause = DataTools.gsClauseAnd(sWhereClause, sSupplierQuery);
                    break;
            }
            // The query runs against the client data source. Supplier IDs are joined with ';'
            // using the bfirst flag, e.g. 3, 5 and 8 give "3;5;8".
            frs = DataMethods.gfrsGetFastRecordset(oClientInfo, sFields, sTables, sWhereClause, "",
                                          "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while(!frs.EOF)
            {
                if (bfirst) bfirst = false;
                else sbItemIDs.bAppend(";");
                sbItemIDs.bAppend(frs[0].lValue);
                frs.MoveNext();
            }

            sItemList = sbItemIDs.sString;
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            // The request ID is read from position 0, the quantity behaviour from position 1 and
            // the printer definition from position 2 of the semicolon-separated parameters; the
            // supplier ID is the item itself.
            int lRequestID = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
            int lSupplierID = DataTypeFunctions.glCInt(sItemID);
            
            int lBatchID;
            int lQuantityBehaviour = DataTypeFunctions.glCInt(sParams.Split(';')[1]);
            int lPrinterDefID = DataTypeFunctions.glCInt(sParams.Split(';')[2]);
            string sFields, sTables, sWhereClause;
            Recordset oRs = null;
            PurchaseOrder oOrder = new PurchaseOrder();

            sTables = DBTables.tdPriceRequestProducts;
            sFields = "ProductID, BaseQuantity, BaseUnit, VariantID";
            sWhereClause = $"RequestID={lRequestID}";
            
            // The order is initialised as a new PriceRequest and given the supplier before any
            // position is added. A supplier that cannot be set ends the item with an error before
            // anything is saved.
            oOrder.gbNew(oClientInfo);
            oOrder.gbInitOrderType(oClientInfo, (int)wfPurchaseOrders.PublicEnums.wfEnumPurchaseOrderTypes.PriceRequest);


            if (!PurchaseOrderMethods.gbSetSupplier(oClientInfo, oOrder, lSupplierID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Preisanfrage: Lieferant konnte nicht gesetzt werden."));
                return false;
            }

            // A first save without positions, with false as the third argument, must return a
            // non-zero batch ID. A result of 0 reports the supplier number and the order's Message
            // property and fails the item.
            lBatchID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, false);

            if (lBatchID == 0)
            {
                oClientInfo.oErrors.bAdd($"{Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Preisanfrage. Preisanfrage konnte nicht gespeichert werden. Lieferant:")} {oOrder.oMember.sProp("SupplierNumber")} {oOrder.oMember.sProp("Message")}");
                return false;
            }


            oRs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sWhereClause);


            // bmandatory is true when the supplier is listed explicitly on this request; it
            // matters only for quantity behaviour 2.
            bool bmandatory = DataMethods.gbDBExists(oClientInfo, "SupplierID", DBTables.tdPriceRequestSuppliers, $"SupplierID={lSupplierID} AND  RequestID={lRequestID}");


            // Quantity behaviour 0 adds only products this supplier is registered for in
            // tdProductSuppliers, and 1 adds every request product. Behaviour 2 adds every product
            // for an explicitly listed supplier, and only registered products otherwise. Other
            // values add nothing, so the order is saved without positions.
            while (!oRs.EOF)
            {
                switch(lQuantityBehaviour) {
                    case 0:
                        // Hier die Produkte nehmen, die dieser Lieferant auch wirklich verkauft

                        if (mbIsCurrentSupplierProductSupplier(oClientInfo, oRs[0].lValue, lSupplierID))
                            mAddPosToOrder(oClientInfo, oRs, ref oOrder);
                        break;
                    case 1:
                        //Alle Produkte mit in die Anfrage nehmen
                        mAddPosToOrder(oClientInfo, oRs, ref oOrder);
                        break;
                    case 2:
                        if (bmandatory)
                            mAddPosToOrder(oClientInfo, oRs, ref oOrder);
                        else
                        {
                            if (mbIsCurrentSupplierProductSupplier(oClientInfo, oRs[0].lValue, lSupplierID))
                                mAddPosToOrder(oClientInfo, oRs, ref oOrder);
                        }
                        break;
                }
                oRs.MoveNext();
            }
            oRs.Close();

            // When the general property Purchase_DontCheckMandatoryFieldsAuto is set, mandatory
            // field checks are switched off for the final save.
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "Purchase_DontCheckMandatoryFieldsAuto", false, 0, 0))
                    oOrder.oMember.set_Prop("DontCheckMandatoryFields", true);


            // The second save, with true as the third argument, returns the batch ID used for
            // printing and for the journal entry. A printer definition of 0 or less skips
            // printing, and a failed print only adds an error.
            lBatchID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, true);
            if (lBatchID == 0)
            {
                oClientInfo.oErrors.bAdd($"{Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Preisanfrage. Preisanfrage konnte nicht verarbeitet werden. Lieferant:")} {oOrder.oMember.sProp("SupplierNumber")} {oOrder.oMember.sProp("Message")}");
                return false;
            }
            else
            {
                if (lPrinterDefID > 0)
                {
                    string sTitle = Dictionary.gsTranslate(oClientInfo, "Preisanfrage") + " " + oOrder.oMember.sProp("OrderNumber") + " " + oOrder.oMember.sProp("Matchcode");
                    if (!ToolFunctions.gbCreatBatchPrint(oClientInfo, lBatchID, lPrinterDefID, sTitle, "Purchase"))
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Hinzufügen der Bestellung zum Druckstapel."));
                }
                // A journal insert returning 0 fails the item after the order has already been
                // saved and possibly queued for printing.
                if (mAddToJournal(oClientInfo, lRequestID, lBatchID) == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen des Preisanfragejournal-Eintrags."));
                    return false;
                }
                
                return true;
            }
        }

        /// <summary>
        /// Returns whether tdProductSuppliers has a row linking this product to this supplier.
        /// </summary>
        private bool mbIsCurrentSupplierProductSupplier(ClientInfo oClientinfo, int lProductID, int lSupplierID)
        {
            if (!DataMethods.gbDBExists(oClientinfo, "SupplierID", DBTables.tdProductSuppliers, "SupplierID=" + lSupplierID.ToString() + " AND ProductID=" + lProductID.ToString()))
                return false;
            else return true;
        }

        /// <summary>
        /// Builds one product position from the current row of the request products recordset and
        /// appends it to the order. If the product cannot be set, an error is recorded and no
        /// position is added.
        /// </summary>
        private void mAddPosToOrder(ClientInfo oClientinfo, Recordset rsProducts, ref PurchaseOrder oOrder)
        {
            PurchaseOrderPos oPos = new PurchaseOrderPos();

            oPos.gbNew(oClientinfo, wfPurchaseOrders.PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct);
            if (!PurchaseOrderPosMethods.gbSetProduct(oClientinfo, oOrder, oPos, rsProducts[0].lValue, true)) {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Initialisieren der Preisanfrageposition: Artikel konnte nicht gesetzt werden."));
                return;
            }
            // The unit that gbSetProduct put on the position is kept first. Quantity and unit are
            // then overwritten with the request's base quantity and base unit, and if that unit
            // differs, gbSetProductUnit is called with the originally kept unit.
            string sUnit = oPos.oMember.sProp("Unit");
            oPos.oMember.set_Prop("PosNumber", oOrder.gsGetNextPositionNumber());
            oPos.oMember.set_Prop("BaseQuantity", rsProducts["BaseQuantity"].cValue);
            oPos.oMember.set_Prop("Quantity", rsProducts["BaseQuantity"].cValue);
            oPos.oMember.set_Prop("Unit", rsProducts["BaseUnit"].sValue);
            oPos.oMember.set_Prop("BaseUnit", rsProducts["BaseUnit"].sValue);
            if (sUnit != oPos.oMember.sProp("Unit"))
            {
                PurchaseOrderPosMethods.gbSetProductUnit(oClientinfo, oOrder, oPos, sUnit);
            }

            // A variant ID above 0 in the fourth column adds one variant entry carrying the
            // position's quantity and base quantity.
            if (rsProducts[3].lValue > 0)
            {
                PurchaseOrderPosVar oPosVar;

                oPosVar = new PurchaseOrderPosVar();
                oPosVar.oMember.set_Prop("VariantID", rsProducts["VariantID"].lValue);
                oPosVar.oMember.set_Prop("Quantity", oPos.oMember.cProp("Quantity", decimal.Zero));
                oPosVar.oMember.set_Prop("BaseQuantity", oPos.oMember.cProp("BaseQuantity", decimal.Zero));
                oPos.Variants.Add(oPosVar);
            }
            oOrder.Positions.bAdd(oPos);
        }

        /// <summary>
        /// Inserts a journal row linking the request to the given order ID with the current date,
        /// and returns what glDBExecute reports; the caller treats 0 as failure.
        /// </summary>
        private int mAddToJournal(ClientInfo oClientInfo, int lRequestID, int lOrderID)
        {
            string sSql = " INSERT INTO tdPriceRequestJournal (RequestID, OrderID, CreationDate) "
                    + " VALUES (" + lRequestID.ToString() + "," + lOrderID.ToString() + "," + DataTools.gsDate2Sql(DateTime.Now) + ")";

            return DataMethods2.glDBExecute(oClientInfo, sSql);
        }
    }
}
