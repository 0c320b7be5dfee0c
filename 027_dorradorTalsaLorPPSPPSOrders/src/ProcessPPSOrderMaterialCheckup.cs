/*
 * A server process that estimates when the material for selected production orders will be
 * available. The work is spread over the caller's process steps. bOpenServerProcess clears the
 * division's planning scratch rows and the user's calculated dates. bGetItemList lists the
 * selected temp rows. bProcessItem is then called once per TempID, in OrderIndex order. For each
 * order, mdtGetPosDate walks the position tree and estimates a date per component from stock,
 * planned demand and planned deliveries. It also books the component quantity into
 * tsTempPPSMaterialCheckupPlanning. Those bookings reduce the stock seen by items processed later,
 * so processing order decides which order gets the material first.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.TalsaLor.Stock.StockMain;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class ProcessPPSOrderMaterialCheckup:IServerProcess
    {
        #region IServerProcess Member

        /// <summary>
        /// The batch hooks have no work here and only report success.
        /// </summary>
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
            Recordset rs = null;
            FastString fs = new FastString();
            bool bFirst = true;

            // Only rows the current user marked as Selected are processed, sorted by OrderIndex so
            // earlier rows reserve stock first.
            rs = DataMethods.grsGetDBRecordset(oClientInfo, "TempID","tsTempPPSMaterialCheckup",
                "UserInitials="+oClientInfo.oClientProperties.sCurrentUser.gs2Sql()+" AND Selected<>0", "", "OrderIndex ASC");

            while(!rs.EOF)
            {
                // Builds a semicolon-separated ID list, for example "12;15;20". An empty result
                // gives an empty string.
                if (!bFirst)
                    fs.bAppend(";");

                fs.bAppend(rs["TempID"].lValue);

                bFirst = false;
                rs.MoveNext();
            }

            sItemList = fs.sString;

            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // Clears the reservations of the whole division, not just the current user. Each run
            // starts again from real stock.
            DataMethods2.glDBDelete(oClientInfo, "tsTempPPSMaterialCheckupPlanning", "DivisionNr="+oClientInfo.oClientProperties.lDivisionNr.ToString());
            // Resets every calculated date of the user, so rows that are skipped later, for
            // example with zero open quantity, end with CalcDate NULL.
            DataMethods2.glDBUpdate(oClientInfo, "tsTempPPSMaterialCheckup", "CalcDate=NULL", "UserInitials="+oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            PPSOrder oOrder = new PPSOrder();
            DateTime dtMax = DateTime.MinValue;
            // Read from the process parameters: whether a missing quantity may be covered by
            // buying within the product's procurement time.
            bool bWithProcurementTime = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLText(sParams, "//chkWithProcurementTime"));
            int lOrderID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderID", "tsTempPPSMaterialCheckup", "TempID="+DataTypeFunctions.glCInt(sItemID).ToString(), 0);
            decimal cOpenQuantity = DataMethods.gcGetDBValue(oClientInfo, "OpenQuantity", "tsTempPPSMaterialCheckup", "TempID="+ DataTypeFunctions.glCInt(sItemID).ToString(), 0);
            // When no check date is given, planning is considered up to one year after the booking
            // date.
            DateTime dtDateUntil = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "//txtCheckDateTo"));
            String sSql;

            // An unparseable or empty date comes back as dtNull and falls back to the one-year
            // horizon.
            if (dtDateUntil == DataTypeFunctions.dtNull)
                dtDateUntil = oClientInfo.oClientProperties.dtBookingDate.AddYears(1);

            // wenn keine offenen Mengen vorhanden sind muss nichts berechnet werden
            if (cOpenQuantity == 0)
                return true;


            // A TempID with no row yields 0 from glGetDBValue and is reported as an error. The
            // zero-quantity check above runs first, so a missing row returns true before reaching
            // here, because its open quantity also defaults to 0.
            if (lOrderID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Produktionsauftrag konnte nicht gefunden werden."));
                return false;
            }

            if (!oOrder.bLoad(oClientInfo, lOrderID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Produktionsauftrag konnte nicht geladen werden."));
                return false;
            }

            // Only top-level positions are walked here. mdtGetPosDate handles sub-positions
            // recursively.
            foreach (PPSOrderPos oPos in oOrder.oPositions)
            {
                DateTime dtPosDate = mdtGetPosDate(oClientInfo, oOrder, oPos, cOpenQuantity, dtDateUntil, bWithProcurementTime,DataTypeFunctions.glCInt(sItemID));

                // The order's date is the latest date of any position. Dates that stay dtNull are
                // ignored.
                if (dtPosDate != DataTypeFunctions.dtNull && dtPosDate > dtMax)
                    dtMax = dtPosDate;
            }

            sSql = "";

            // MinValue means no component date was found. MaxValue means some component cannot be
            // covered in time. Both are stored as NULL.
            if (dtMax == DateTime.MinValue || dtMax == DateTime.MaxValue)
                sSql = "CalcDate=NULL";
            else
                sSql = "CalcDate=" + dtMax.gs2Sql();

            // The order is flagged when any of its positions needed procurement time.
            if (DataMethods.gbDBExists(oClientInfo, "*", "tsTempPPSMaterialCheckupPositions", "TempID=" + DataTypeFunctions.glCInt(sItemID).ToString()+" AND WithProcurement<>0"))
                sSql += ",WithProcurement=-1";
            else
                sSql += ",WithProcurement=0";

            DataMethods2.glDBUpdate(oClientInfo, "tsTempPPSMaterialCheckup", sSql, "TempID=" + DataTypeFunctions.glCInt(sItemID).ToString());

            return true;
        }

        /// <summary>
        /// Returns the date by which this position and all its sub-positions are covered.
        /// DateTime.MaxValue means uncovered, and MinValue means nothing was computed. Only
        /// ComponentPosTypeID 2 positions are checked against stock. Other positions contribute
        /// only through their children. Each checked position also writes a position row and a
        /// planning reservation.
        /// </summary>
        private DateTime mdtGetPosDate(ClientInfo oClientInfo,PPSOrder oPPSOrders, PPSOrderPos oPos, decimal cStateQuantity,DateTime dtDateUntil, bool bWithProcurementTime,int lTempID)
        {
            DateTime dtDelivery = DateTime.MinValue;
            decimal cQuantity;
            decimal cQuantityExisting;
            decimal cQuantityPostiions;
            decimal cQuantityAvailable;
            decimal cQuantityRest;
            Recordset rs;
            String sFilter;
            decimal cTimeDemand;
            bool bWithProcurement = false;
            int lTempPosID;
            DateTime dtPosDate;
            String sSql;

            // Type 2 positions refer to a product through ReferenceKeyID and
            // ReferenceKeyVariantID.
            if (oPos.oMember.get_lProp("ComponentPosTypeID", 0) == 2)
            {
                // The procurement time is used as a number of days in AddDays below.
                cTimeDemand = DataMethods.gcGetDBValue(oClientInfo, "ProcurementTime", "tdProducts", "ProductID="+oPos.oMember.get_lProp("ReferenceKeyID",0).ToString());
                cQuantityExisting = StockProductInfo.gcGetProductStock(oClientInfo, oPos.oMember.get_lProp("ReferenceKeyID", 0), oPos.oMember.get_lProp("ReferenceKeyVariantID",0),
                    oPos.oMember.get_sProp("PosUnit", ""), oPPSOrders.oMember.get_lProp("DivisionNr", 0));
                // Required quantity is the order's open quantity times the per-unit component
                // quantity. Example: 10 open and 2.5 per unit give 25.
                cQuantity = cStateQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0);
                sFilter = "ProductID=" + oPos.oMember.get_lProp("ReferenceKeyID", 0).ToString();
                sFilter += " AND VariantID=" + oPos.oMember.get_lProp("ReferenceKeyVariantID", 0).ToString();
                sFilter += " AND DivisionNr= "+oPPSOrders.oMember.get_lProp("DivisionNr", 0).ToString();

                // All planned movements of the product and variant in the order's division up to
                // the check date.
                cQuantityPostiions = DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity)", "tdProductPlanning WITH (NOLOCK)",
                    sFilter.gsClauseAnd("DeliveryDate<="+dtDateUntil.gs2Sql()));

                // Quantity already reserved by positions handled earlier in this run.
                cQuantityAvailable = DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity)", "tsTempPPSMaterialCheckupPlanning", sFilter);

                // 0 when this position has no row yet for this TempID, which selects INSERT
                // instead of UPDATE below.
                lTempPosID = DataMethods.glGetDBValue(oClientInfo, "TempPosID", "tsTempPPSMaterialCheckupPositions","TempID="+lTempID.ToString() + " AND PPSOrderPosID=" + oPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());

                // Example: stock 100, planned 60 and reserved 30 give a rest of 10, which goes to
                // the else branch.
                cQuantityRest = cQuantityExisting - cQuantityPostiions-cQuantityAvailable;

                // With nothing left, the date is either today plus procurement days, or MaxValue
                // when procurement may not be used.
                if (cQuantityRest <= 0)
                {
                    if (bWithProcurementTime)
                    {
                        dtDelivery = DateTime.Now.AddDays((double)cTimeDemand);
                        bWithProcurement = true;
                    }
                    else
                        dtDelivery = DateTime.MaxValue;
                }
                else
                {
                    DateTime dtTmp = DataTypeFunctions.dtNull;
                    // Recomputes the remainder counting only planning entries whose PlanningType
                    // is not 1. Type 1 entries are then walked one by one below.
                    cQuantityPostiions = DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity)", "tdProductPlanning WITH (NOLOCK)",
                        sFilter.gsClauseAnd("PlanningType<>1 AND DeliveryDate<=" + dtDateUntil.gs2Sql()));

                    decimal cTmp;
                    cTmp = cQuantityExisting - cQuantityPostiions-cQuantityAvailable;

                    // If that remainder already covers the need, the material is available on the
                    // booking date.
                    if (cTmp >= cQuantity)
                        dtTmp = oClientInfo.oClientProperties.dtBookingDate;
                    else
                    {
                        // Lieferplan ermitteln
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductPlanning WITH (NOLOCK)", sFilter.gsClauseAnd("PlanningType=1 AND DeliveryDate<=" + dtDateUntil.gs2Sql()), "", "DeliveryDate ASC");

                        // Walks type 1 entries by ascending delivery date and subtracts each
                        // quantity. The first date after which the remainder exceeds the need is
                        // taken. Example: remainder 5, need 8, an entry of -4 gives 9, so that
                        // entry's date is used.
                        while (!rs.EOF)
                        {
                            cTmp -= rs["Quantity"].cValue;

                            if (cTmp > cQuantity)
                            {
                                dtTmp = rs["DeliveryDate"].dtValue;
                                break;
                            }

                            rs.MoveNext();
                        }
                    }

                    // dtNull here means no entry brought the remainder above the need.
                    if (dtTmp == DataTypeFunctions.dtNull)
                    {
                        if (bWithProcurementTime)
                        {
                            dtTmp = DateTime.Now.AddDays((double)cTimeDemand);
                            bWithProcurement = true;
                        }
                        else
                            dtTmp = DateTime.MaxValue;
                    }
                    else
                    {
                        // A delivery dated in the past counts as available on the booking date.
                        if (dtTmp < oClientInfo.oClientProperties.dtBookingDate)
                            dtTmp = oClientInfo.oClientProperties.dtBookingDate;

                        if (bWithProcurementTime)
                        {
                            // Caps the date at the booking date plus procurement days. The cap
                            // marks the position as relying on procurement.
                            if (dtTmp>oClientInfo.oClientProperties.dtBookingDate.AddDays((double)cTimeDemand))
                            {
                                dtTmp = oClientInfo.oClientProperties.dtBookingDate.AddDays((double)cTimeDemand);
                                bWithProcurement = true;
                            }
                        }
                    }

                    dtDelivery = dtTmp;
                }

                // Upserts the position's result row for this TempID.
                if (lTempPosID == 0)
                {
                    lTempPosID = RecordID.glGetNextRecordID(oClientInfo, "tsTempPPSMaterialCheckupPositions");

                    sSql = "INSERT INTO tsTempPPSMaterialCheckupPositions(TempPosID,TempID,PPSOrderPosID,CalcDate,Quantity,WithProcurement)" +
                    "VALUES($1$,$2$,$3$,$4$,$5$,$6$)";

                    sSql = StringFunctions.Replace(sSql, "$1$", lTempPosID);
                    sSql = StringFunctions.Replace(sSql, "$2$", lTempID);
                    sSql = StringFunctions.Replace(sSql, "$3$", oPos.oMember.get_lProp("PPSOrderPosID", 0));
                    sSql = StringFunctions.Replace(sSql, "$4$", dtDelivery.gs2Sql());
                    sSql = StringFunctions.Replace(sSql, "$5$", cQuantity.gs2Sql());
                    sSql = StringFunctions.Replace(sSql, "$6$", DataTypeFunctions.glCInt(bWithProcurement));

                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
                else
                {
                    sSql = "CalcDate=" + dtDelivery.gs2Sql()+",Quantity="+cQuantity.gs2Sql()+",WithProcurement="+DataTypeFunctions.glCInt(bWithProcurement).ToString();
                    DataMethods2.glDBUpdate(oClientInfo, "tsTempPPSMaterialCheckupPositions", sSql, "TempPosID=" + lTempPosID);
                }

                // Planungseintrag anlegen
                sSql = "INSERT INTO tsTempPPSMaterialCheckupPlanning(TempPlanningID,TempPosID,ProductID,VariantID,DivisionNr,Quantity)"+
                    "VALUES($1$,$2$,$3$,$4$,$5$,$6$)";

                // A reservation row is added on every call for a type 2 position. Later calls see
                // its quantity through cQuantityAvailable.
                sSql = StringFunctions.Replace(sSql, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tsTempPPSMaterialCheckupPlanning"));
                sSql = StringFunctions.Replace(sSql, "$2$", lTempPosID);
                sSql = StringFunctions.Replace(sSql, "$3$", oPos.oMember.get_lProp("ReferenceKeyID",0));
                sSql = StringFunctions.Replace(sSql, "$4$", oPos.oMember.get_lProp("ReferenceKeyVariantID",0));
                sSql = StringFunctions.Replace(sSql, "$5$", oPPSOrders.oMember.get_lProp("DivisionNr",0));
                sSql = StringFunctions.Replace(sSql, "$6$", cQuantity.gs2Sql());

                DataMethods2.glDBExecute(oClientInfo, sSql);
            }

            // Sub-positions get the order's open quantity unchanged and may raise this position's
            // date. MaxValue from any child therefore propagates up.
            foreach (PPSOrderPos oSubPos in oPos.oPositions)
            {
                dtPosDate = DataTypeFunctions.dtNull;

                dtPosDate = mdtGetPosDate(oClientInfo, oPPSOrders, oSubPos, cStateQuantity, dtDateUntil, bWithProcurementTime,lTempID);

                // A type 2 parent that stayed MinValue takes the latest child date.
                if (dtPosDate > dtDelivery)
                    dtDelivery = dtPosDate;
            }

            return dtDelivery;
        }

        #endregion
    }
}
