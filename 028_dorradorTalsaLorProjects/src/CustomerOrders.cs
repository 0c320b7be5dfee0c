/*
 * Builds sales orders from project and support-case time entries, and records each result in the
 * HRM order and calculation-batch tables. glTransformBatch reads a batch XML of batch item IDs and
 * converts each linked order to an order type, which an event handler may change, then logs the
 * outcome. The position builders each add one product position per recordset row and fill its text
 * from a placeholder template. They also attach time-balance consumption and optional add-on
 * positions. mSaveSalesOrder wraps the positions collected for the current group in a title or
 * merges the group text, saves the order, and writes the order, hiring-time and batch-item rows
 * that mark the time entries as settled.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using dorrador.Sys.Xml;
using System.Text;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Orders;

namespace dorrador.TalsaLor.Projects
{
    /// <summary>
    /// Basisklasse für Projekt-/Servicemodul-Customer
    /// </summary>
    public partial class CustomerOrders
    {
        /// <summary>
        /// Returns the BatchID read from the XML, or 0 when the XML fails to parse. The failure is
        /// logged in that case and no item is processed. Each RecordID child of the root element is
        /// a BatchItemID. Items whose stored OrderID is 0 or below are skipped without any status
        /// update. All other items get their OrderID2 and CalculationStatus rewritten, whether or
        /// not the transform succeeds.
        /// </summary>
        public static int glTransformBatch(ClientInfo oClientInfo, string sXML)
        {
            string sSql;
            int lState;

            XmlDocument oXML = new XmlDocument();
            if (!oXML.loadXML(sXML))
            {
                // The parser's reason text is written to the system event log between line breaks,
                // so the caller only sees the 0 return value.
                oClientInfo.LogSysEvent("" + StringFunctions.vbCrLf() + "glTransformBatch: " + oXML.parseError.reason + "" + StringFunctions.vbCrLf());
                return 0;
            }

            // The batch ID is read by element name from the raw XML string, not from the parsed
            // document.
            int lBatchID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sXML, "BatchID"));

            XmlNodeList itemRecordIDs = oXML.documentElement.selectNodes("RecordID");
            foreach (XmlNode recordID in itemRecordIDs)
            {
                int lBatchItemID = DataTypeFunctions.glCInt(recordID.text);
                // Each lookup passes 0 as its fallback, so a missing batch item row reads as
                // OrderID 0 and the item is skipped.
                int lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdHRMCalculationBatchItems", "BatchItemID=" + lBatchItemID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                if (lOrderID > 0)
                {
                    int lItemID = DataMethods.glGetDBValue(oClientInfo, "ItemID", "tdHRMCalculationBatchItems", "BatchItemID=" + lBatchItemID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    int lEntityID = DataMethods.glGetDBValue(oClientInfo, "EntityID", "tdHRMCalculationBatchItems", "BatchItemID=" + lBatchItemID, 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // A batch item stored without an EntityID falls back to 6100, and that value
                    // is later written as EntityID of the tdHRMOrders row.
                    if (lEntityID == 0)
                    {
                        lEntityID = 6100; // tdSalesOrders
                    }

                    // The target order type comes from a general property; when it is unset (0) it
                    // defaults to 1.
                    int orderType = GeneralProperties.glGetGeneralProperty(oClientInfo, "Calculate_CustomerOrders_OrderTypeTransform");
                    if (orderType == 0)
                        orderType = 1; // crgCalcOrderTypeSalesOrder
                    // Handlers of the Projects/TransformOrders before-event receive the whole XML,
                    // the batch item and order IDs, and ItemID under two names. They may overwrite
                    // OrderType, which is read back on the next line before the transform runs.
                    DynamicObject parameters = new DynamicObject();
                    parameters.set_Prop("OrderType", orderType);
                    parameters.set_Prop("XML", sXML);
                    parameters.set_Prop("lBatchItemID", lBatchItemID);
                    parameters.set_Prop("lProjectID", lItemID);
                    parameters.set_Prop("lOrderID", lOrderID);
                    parameters.set_Prop("ItemID", lItemID);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Projects", "TransformOrders", "", parameters);
                    orderType = parameters.get_lProp("OrderType");
                    // A result above 0 is taken as the new order's ID; anything else marks the
                    // item as not calculated.
                    int lOrder = mlTransformOrder(oClientInfo, lOrderID, true, orderType);
                    if (lOrder > 0)
                    {
                        lState = 2; // crgCalcStateOk;
                        int lEntryID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMOrders");

                        // The placeholders are filled one by one. HiringID is fixed at -1, and
                        // RecordID carries the batch item's ItemID, so the HRM order row links
                        // back to the source item.
                        sSql = "INSERT tdHRMOrders (EntryID,HiringID,Period,CreationDate,CreationUser,OrderID,EntityID,RecordID) " +
                            "VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$)";

                        sSql = StringFunctions.Replace(sSql, "$1$", lEntryID, true);
                        sSql = sSql.Replace("$2$", "-1");
                        sSql = StringFunctions.Replace(sSql, "$3$", oClientInfo.oClientProperties.lCurrentPeriod, true);
                        sSql = sSql.Replace("$4$", DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate));
                        sSql = sSql.Replace("$5$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
                        sSql = StringFunctions.Replace(sSql, "$6$", lOrder, true);
                        sSql = StringFunctions.Replace(sSql, "$7$", lEntityID, true);
                        sSql = StringFunctions.Replace(sSql, "$8$", lItemID, true);

                        DataMethods2.glDBExecute(oClientInfo, sSql);
                    }
                    else
                        lState = -2; // crgCalcStateNoCalc

                    // OrderID2 receives the transform result even on failure, so a failed item
                    // stores that 0 or negative value together with state -2. Successful items get
                    // state 2.
                    sSql = "UPDATE tdHRMCalculationBatchItems SET OrderID2=" + lOrder + ",CalculationStatus=" + lState + " FROM tdHRMCalculationBatchItems WHERE tdHRMCalculationBatchItems.BatchItemID=" + lBatchItemID;
                    DataMethods2.glDBExecute(oClientInfo, sSql);
                }
            }

            return lBatchID;
        }
        #region SalesOrderHandling
        /// <summary>
        /// Appends a sum position at the end of the order, labelled with "Zwischensumme" translated
        /// into the order's language. When called right after a group is closed, it therefore
        /// follows that group's positions.
        /// </summary>
        private static void mAddSalesOrderSumPos(ClientInfo oClientInfo, SalesOrder oSalesOrder)
        {
            SalesOrderPos oPos = new SalesOrderPos();
            oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos);
            oPos.oMember.set_Prop("Name1", Dictionary.gsTranslateUserLanguage(oClientInfo, "Zwischensumme", oSalesOrder.oMember.get_sProp("Language")));
            oSalesOrder.Positions.bAdd(oPos);
        }

        /// <summary>
        /// Inserts a title position at index lPos, which places it before the group's positions
        /// added since that index. Text longer than 100 characters is split. The first 100
        /// characters go to Name1 and the remainder from position 101 to PosText, e.g. a
        /// 130-character text leaves 30 characters in PosText.
        /// </summary>
        private static void mAddSalesOrderGroupPos(ClientInfo oClientInfo, SalesOrder oSalesOrder, string sGroupText, int lPos)
        {
            SalesOrderPos oPos = new SalesOrderPos();
            oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
            if (sGroupText.Length > 100)
            {
                oPos.oMember.set_Prop("Name1", StringFunctions.Left(sGroupText, 100));
                oPos.oMember.set_Prop("PosText", StringFunctions.Mid(sGroupText, 101));
            }
            else
                oPos.oMember.set_Prop("Name1", sGroupText);

            oSalesOrder.Positions.bAdd(oPos, lPos);
        }

        /// <summary>
        /// Used when a group contains exactly one position, so the group text is merged into that
        /// last position instead of adding a title. The order must hold at least one position.
        /// </summary>
        private static void mAddGroupText(SalesOrder oSalesOrder, string sGroupText)
        {
            SalesOrderPos oPos = oSalesOrder.Positions.get_oItem(oSalesOrder.Positions.lCount() - 1);
            // Name2 is used only when it is still empty and the text fits its 100 characters.
            // Otherwise the text is prepended to PosText, followed by a <br>, e.g. "Case 7:
            // Repair<br>old text".
            if (oPos.oMember.get_sProp("Name2").bIsNullOrEmpty() && sGroupText.Length <= 100)
                oPos.oMember.set_Prop("Name2", sGroupText);
            else
                oPos.oMember.set_Prop("PosText", sGroupText + "<br>" + oPos.oMember.get_sProp("PosText"));
        }

        /// <summary>
        /// With template "Case $2: $1", number "A-7" and description "Repair", the result is "Case
        /// A-7: Repair". Without a template the fallback is "A-7: Repair".
        /// </summary>
        private static string msGetGroupText(string sCaseNumber, string sCaseDesc, string sGroupTextTemplate)
        {
            if (sGroupTextTemplate.bIsNotNullOrEmpty())
                return sGroupTextTemplate.Replace("$1", sCaseDesc).Replace("$2", sCaseNumber);
            else
                return sCaseNumber + ": " + sCaseDesc;
        }

        // <div> at start plus </div> at end only for pos text (must be done in Calculate())
        private static string msReplaceBreaks(string sText)
        {
            // Null or whitespace-only input returns an empty string rather than null.
            string sBreak = "<br>";
            if (string.IsNullOrWhiteSpace(sText))
                return "";
            // Text that already contains <div>, <p> or <br> anywhere, in any letter case, counts
            // as HTML and is returned unchanged. Only plain text has its line breaks converted.
            if (sText.IndexOf("<div>", StringComparison.InvariantCultureIgnoreCase) == -1 && sText.IndexOf("<p>", StringComparison.InvariantCultureIgnoreCase) == -1 && sText.IndexOf("<br>", StringComparison.InvariantCultureIgnoreCase) == -1)
            {
                // CRLF pairs are replaced before lone CR and LF, so "a\r\nb" becomes "a<br>b" with
                // one break instead of two.
                sText = sText.Replace(StringFunctions.vbCrLf(), sBreak);
                sText = sText.Replace(StringFunctions.Chr(13).ToString(), sBreak);
                sText = sText.Replace(StringFunctions.Chr(10).ToString(), sBreak);
            }
            return sText;
        }

        // Rückgabewert hinzugefügt
        private static bool mbAddSalesOrderSumProductPos(ClientInfo oClientInfo, SalesOrder oSalesOrder, CalculateParams oCalculateParams,
            Recordset rs, string sPosLangTextTemplate, decimal cAmount, decimal cDiscount, List<int> oEntryIDs)
        {
            // Builds one product position from an aggregated recordset row whose quantity and
            // discount arrive as cAmount and cDiscount. It returns false when the product cannot
            // be set or the converted quantity is 0, and in both cases nothing is added. Otherwise
            // it appends the position and returns the add-on result for the given entry IDs.
            int lProductID = rs.get_Item("ProductID").lValue;
            int lCaseID = rs.get_Item("CaseID").lValue;
            SalesOrderPos oPos = new SalesOrderPos();
            oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
            if (SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPos, lProductID) == false)
                return false;

            // Einheit setzen
            string sCalcUnit = rs.get_Item("CalcUnit").sValue;
            if (sCalcUnit.bIsNotNullOrEmpty())
                SalesOrderPosMethods.gbSetProductUnit(oClientInfo, oSalesOrder, oPos, sCalcUnit);

            // umgerechnete Menge setzen
            decimal cAmountConv = 0;
            // Without a default time-input unit, both values are used as given. With one, they are
            // converted from that unit to the row's CalcUnit. The discount is converted only when
            // it is non-zero, so a zero discount stays 0.
            decimal cDiscountConv = 0;
            if (oCalculateParams.sTimeInputDefaultUnit.bIsNotNullOrEmpty())
            {
                TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, cAmount, oCalculateParams.sTimeInputDefaultUnit, lProductID, ref cAmountConv, "", sCalcUnit);
                if (cDiscount != 0)
                    TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, cDiscount, oCalculateParams.sTimeInputDefaultUnit, lProductID, ref cDiscountConv, "", sCalcUnit);
            }
            else
            {
                cAmountConv = cAmount;
                cDiscountConv = cDiscount;
            }
            // A zero quantity rejects the whole row here, even when non-cost positions are to be
            // shown; the per-entry builder keeps such rows instead.
            if (cAmountConv == 0)
                return false;

            oPos.oMember.set_Prop("Quantity", cAmountConv);
            // The product price is refreshed first, and a non-null Price column then overrides it.
            SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
            if (!DataTypeFunctions.IsDBNull(rs.get_Item("Price").Value))
                oPos.oMember.set_Prop("Price", rs.get_Item("Price").cValue);

            // additional discount rate
            if (oCalculateParams.bShowNonCostPositions)
            {
                if (cDiscountConv > 0)
                {
                    // The converted discount becomes a percentage of the quantity and is combined
                    // with any existing discount as successive discounts. For example, 2 of 10
                    // units gives 20, and with an existing 10 the result is 20 + 10 - 2 = 28.
                    cDiscount = +cDiscountConv / cAmountConv * 100;
                    decimal cOldDiscount = oPos.oMember.get_cProp("Discount");
                    oPos.oMember.set_Prop("Discount", cDiscount + cOldDiscount - (cDiscount * cOldDiscount / 100));
                }
            }

            // Postext
            if (sPosLangTextTemplate.bIsNotNullOrEmpty())
            {
                // Placeholders $1 to $9 map to hiring-time description, time type, activity,
                // working date, start and end time (HH:mm:ss), resource, memo with line breaks
                // converted, and device numbers.
                string sPosText = sPosLangTextTemplate.Replace("$1", rs.get_Item("HiringTimeDesc").sValue);
                sPosText = sPosText.Replace("$2", rs.get_Item("TimeTypeDesc").sValue);
                sPosText = sPosText.Replace("$3", rs.get_Item("ActivityDesc").sValue);
                // Aggregated rows may not carry WorkingDate, so $4 becomes empty when the column
                // is absent.
                if (rs.Fields.get_bItemExists("WorkingDate")) // HiringTime.WorkingDate is not explicitly grouped
                    sPosText = sPosText.Replace("$4", rs.get_Item("WorkingDate").sValue);
                else
                    sPosText = sPosText.Replace("$4", string.Empty);
                sPosText = sPosText.Replace("$5", rs.get_Item("StartTime").dtValue.ToString("HH:mm:ss"));
                sPosText = sPosText.Replace("$6", rs.get_Item("EndTime").dtValue.ToString("HH:mm:ss"));
                sPosText = sPosText.Replace("$7", rs.get_Item("ResourceDesc").sValue);
                sPosText = sPosText.Replace("$8", msReplaceBreaks(rs.get_Item("Memo").sValue));

                // Inventarnummer der verknüpften Geräte
                if (sPosText.Contains("$9"))
                {
                    // The device lookup runs only when the text still contains $9. The numbers of
                    // all devices linked to the support case are joined with ";", e.g. "D1;D2".
                    // With no linked device, $9 becomes empty.
                    FastRecordset rsTemp = DataMethods.gfrsGetFastRecordset(oClientInfo, "DeviceNumber", "tdDevices d inner join tdDeviceSupportCases ds on d.DeviceID=ds.DeviceID", "ds.SupportCaseID=" + lCaseID, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!rsTemp.EOF)
                    {
                        StringBuilder sTemp = null;
                        while (!rsTemp.EOF)
                        {
                            if (sTemp == null)
                                sTemp = new StringBuilder();
                            else
                                sTemp.Append(";");
                            sTemp.Append(rsTemp[0]);
                            rsTemp.MoveNext();
                        }
                        sPosText = sPosText.Replace("$9", sTemp.ToString());
                    }
                    else
                        sPosText= sPosText.Replace("$9", "");
                }

                oPos.oMember.set_Prop("PosText", sPosText);
            }

            // The support case ID is set even when no template is given, so every product position
            // stays tied to its case.
            oPos.oMember.set_Prop("SupportCaseID", lCaseID);

            // Inanspruchnahme des Zeitsaldos aus Arbeitsdauer und Tätigkeit erstellen
            DateTime dtStart = DataTypeFunctions.dtNull;
            DateTime dtEnd = DataTypeFunctions.dtNull;
            // A single WorkingDate column sets both ends of the time-balance range. Otherwise
            // WorkingDateStart and WorkingDateEnd are used where present, and a missing end stays
            // dtNull.
            if (rs.Fields.get_bItemExists("WorkingDate"))
            {
                dtStart = rs.get_Item("WorkingDate").dtValue;
                dtEnd = rs.get_Item("WorkingDate").dtValue;
            }
            else
            {
                if (rs.Fields.get_bItemExists("WorkingDateStart"))
                    dtStart = rs.get_Item("WorkingDateStart").dtValue;
                if (rs.Fields.get_bItemExists("WorkingDateEnd"))
                    dtEnd = rs.get_Item("WorkingDateEnd").dtValue;
            }
            // Rows without a TimeTypeID column pass 0, and rows without an ActivityID column pass
            // -1.
            int lTimeTypeID = 0;
            if (rs.Fields.get_bItemExists("TimeTypeID"))
            {
                lTimeTypeID = rs.get_Item("TimeTypeID").lValue;
            }
            int lActivityID = -1;
            if (rs.Fields.get_bItemExists("ActivityID"))
            {
                lActivityID = rs.get_Item("ActivityID").lValue;
            }
            // The aggregated WorkingTimeSum, not the converted quantity, is passed on. The
            // position returned by ConsumeTimeBalance replaces oPos and is the one added to the
            // order.
            oPos = ConsumeTimeBalance(oClientInfo, oSalesOrder, oPos, dtStart, dtEnd, rs.get_Item("WorkingTimeSum").cValue,
                3,
                lTimeTypeID, lActivityID);
           
            oSalesOrder.Positions.bAdd(oPos);

            return mbAddOns(oClientInfo, oSalesOrder, oCalculateParams, rs, oEntryIDs);
        }

        /// <summary>
        /// Adds positions for the add-ons booked on the given hiring-time entries. It returns true
        /// straight away when add-ons are not calculated or no entry IDs are given, which also
        /// keeps the IN clause from being built empty.
        /// </summary>
        private static bool mbAddOns(ClientInfo oClientInfo, SalesOrder oSalesOrder, CalculateParams oCalculateParams,
            Recordset rs, List<int> oEntryIDs)
        {
            if (!oCalculateParams.bCalculateAddOns || oEntryIDs.Count == 0)
            {
                return true;
            }

            // Entry IDs [5, 9] produce the filter "IN (5,9)". Add-on amounts are summed per
            // product, entry description and PriceNew, so each distinct combination becomes one
            // position.
            string sEntryIDs = String.Join(",", oEntryIDs);
            String sSql = "SELECT ha.ProductID" +
                        ",hta.EntryDesc" +
                        ",SUM(hta.Amount) AS AddOnAmount " +
                        ", PriceNew " +
                     "FROM tdHiringTimeAddOns hta INNER JOIN tdHiringAddOns ha ON hta.AddOnID=ha.AddOnID INNER JOIN tdProducts p ON ha.ProductID=p.ProductID " +
                    "WHERE HiringTimeEntryID IN (" + sEntryIDs + ") " +
                    "GROUP BY ha.ProductID,hta.EntryDesc,PriceNew";

            Recordset oAddOnRecordset = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSql);
            if (!oAddOnRecordset.EOF)
            {
                // The case ID comes from the time row that triggered the add-ons and is set on the
                // title, every add-on position and the sum position.
                int lCaseID = rs.get_Item("CaseID").lValue;
                // With grouping on, a title truncated to 100 characters precedes the add-on
                // positions and a sum position labelled "Zulagensumme" follows them. No title or
                // sum is added when the query returns no rows.
                if (oCalculateParams.bGroupAddOns)
                {
                    SalesOrderPos oPos = new SalesOrderPos();
                    oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeTitle);
                    oPos.oMember.set_Prop("SupportCaseID", lCaseID);
                    oPos.oMember.set_Prop("Name1", StringFunctions.Left(msGetAddOnGroupDesc(oClientInfo, oCalculateParams.sAddOnGroupDesc, oSalesOrder.oMember.get_sProp("Language")), 100));
                    oSalesOrder.Positions.bAdd(oPos);
                }
                while (!oAddOnRecordset.EOF)
                {
                    int lProductID = oAddOnRecordset.get_Item("ProductID").lValue;
                    SalesOrderPos oPos = new SalesOrderPos();
                    oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                    // The return value of gbSetProduct is not checked here, so the position is
                    // added whatever it returns.
                    SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPos, lProductID);
                    decimal cAmount = oAddOnRecordset.get_Item("AddOnAmount").cValue;
                    oPos.oMember.set_Prop("Quantity", cAmount);
                    // A non-zero PriceNew on the add-on is used as the price. When it is zero, the
                    // product's regular price is refreshed instead.
                    if (oAddOnRecordset.get_Item("PriceNew").cValue != 0) // if price of entry<>0 --> use that price, otherwise global price is taken
                        oPos.oMember.set_Prop("Price", oAddOnRecordset.get_Item("PriceNew").cValue);
                    else
                        SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
                    oPos.oMember.set_Prop("PosText", oAddOnRecordset.get_Item("EntryDesc").sValue);
                    oPos.oMember.set_Prop("SupportCaseID", lCaseID);
                    oSalesOrder.Positions.bAdd(oPos);
                    oAddOnRecordset.MoveNext();
                }
                if (oCalculateParams.bGroupAddOns)
                {
                    SalesOrderPos oPos = new SalesOrderPos();
                    oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos);
                    oPos.oMember.set_Prop("SupportCaseID", lCaseID);
                    oPos.oMember.set_Prop("Name1", Dictionary.gsTranslateUserLanguage(oClientInfo, "Zulagensumme", oSalesOrder.oMember.get_sProp("Language")));
                    oSalesOrder.Positions.bAdd(oPos);
                }
            }

            // This method returns true on every path, so callers only see false from their own
            // product checks.
            return true;
        }

        private static bool mbAddSalesOrderProductPos(ClientInfo oClientInfo, SalesOrder oSalesOrder, CalculateParams oCalculateParams,
            Recordset rs, string sPosLangTextTemplate, int lIntervalMin, bool bRoundUp)
        {
            // Builds one product position from a single hiring-time row. It returns false only
            // when the product cannot be set. A zero quantity returns true without adding
            // anything, unless non-cost positions are shown, in which case the position is still
            // added.
            int lProductID = rs.get_Item("ProductID").lValue;
            SalesOrderPos oPos = new SalesOrderPos();
            oPos.gbNew(oClientInfo, Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
            if (SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPos, lProductID) == false)
                return false;

            // Einheit setzen
            string sCalcUnit = rs.get_Item("CalcUnit").sValue;
            decimal cAmount = rs.get_Item("Amount").cValue;
            if (sCalcUnit.bIsNotNullOrEmpty())
                SalesOrderPosMethods.gbSetProductUnit(oClientInfo, oSalesOrder, oPos, sCalcUnit);
            // Rounding uses the given interval and direction and runs before unit conversion. The
            // rounded, unconverted amount is also what the time balance later consumes.
            if (oCalculateParams.bTimeInputRounding)
                cAmount = gcRoundFromTimeType(oClientInfo, cAmount, lIntervalMin, bRoundUp);

            // umgerechnete Menge setzen
            decimal cAmountConv = 0;
            if (oCalculateParams.sTimeInputDefaultUnit.bIsNotNullOrEmpty())
                TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, cAmount, oCalculateParams.sTimeInputDefaultUnit, lProductID, ref cAmountConv, "", sCalcUnit);
            else
                cAmountConv = cAmount;
            // Skipping a zero-quantity row counts as success, so callers go on with the next row.
            if (cAmountConv == 0 && !oCalculateParams.bShowNonCostPositions)
                return true;

            oPos.oMember.set_Prop("Quantity", cAmountConv);
            SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
            // The refreshed product price is overridden by the row's Price column when it is not
            // null.
            if (!DataTypeFunctions.IsDBNull(rs.get_Item("Price").Value))
                oPos.oMember.set_Prop("Price", rs.get_Item("Price").cValue);

            // additional discount
            if (oCalculateParams.bShowNonCostPositions && rs.get_Item("Calculation").lValue != -1)
            {
                // When non-cost positions are shown, rows whose Calculation value is anything
                // other than -1 get a 100 percent discount and stay visible on the order.
                oPos.oMember.set_Prop("Discount", 100);
            }

            // Postext
            DateTime dtDate = DataTypeFunctions.dtNull; // for HiringInfo_Employee, dtDate may not be WorkingDate, but Date of HiringTimeInfo
            // dtDate is taken from WorkingDate only inside this template branch. Without a
            // template, or without the column, it stays dtNull and is looked up further down.
            if (sPosLangTextTemplate.bIsNotNullOrEmpty())
            {
                string sPosText = sPosLangTextTemplate.Replace("$1", rs.get_Item("HiringTimeDesc").sValue);
                sPosText = sPosText.Replace("$2", rs.get_Item("TimeTypeDesc").sValue);
                sPosText = sPosText.Replace("$3", rs.get_Item("ActivityDesc").sValue);
                if (rs.Fields.get_bItemExists("WorkingDate"))
                {
                    dtDate = rs.get_Item("WorkingDate").dtValue;
                    sPosText = sPosText.Replace("$4", rs.get_Item("WorkingDate").sValue);
                }
                else
                    sPosText = sPosText.Replace("$4", string.Empty);
                // HiringTime.WorkingDate is not explicitly grouped
                sPosText = sPosText.Replace("$5", rs.get_Item("StartTime").dtValue.ToString("HH:mm:ss"));
                sPosText = sPosText.Replace("$6", rs.get_Item("EndTime").dtValue.ToString("HH:mm:ss"));
                sPosText = sPosText.Replace("$7", rs.get_Item("ResourceDesc").sValue);
                sPosText = sPosText.Replace("$8", msReplaceBreaks(rs.get_Item("Memo").sValue));

                // Inventarnummer der verknüpften Geräte
                if (sPosText.Contains("$9"))
                {
                    // The device numbers of the support case replace $9, joined with ";". When no
                    // device is linked, $9 is removed.
                    int lCaseID = rs.get_Item("CaseID").lValue;
                    FastRecordset rsTemp = DataMethods.gfrsGetFastRecordset(oClientInfo, "DeviceNumber", "tdDevices d inner join tdDeviceSupportCases ds on d.DeviceID=ds.DeviceID", "ds.SupportCaseID=" + lCaseID, "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!rsTemp.EOF)
                    {
                        StringBuilder sTemp = null;
                        while (!rsTemp.EOF)
                        {
                            if (sTemp == null)
                                sTemp = new StringBuilder();
                            else
                                sTemp.Append(";");
                            sTemp.Append(rsTemp[0]);
                            rsTemp.MoveNext();
                        }
                        sPosText = sPosText.Replace("$9", sTemp.ToString());
                    }
                    else
                        sPosText = sPosText.Replace("$9", "");
                }

                oPos.oMember.set_Prop("PosText", sPosText);
            }

            // The support case ID is always set from the row, with or without a template.
            oPos.oMember.set_Prop("SupportCaseID", rs.get_Item("CaseID").lValue);

            // Inanspruchnahme Zeitsaldo (Create to enable settling until a corrent posting period)
            if (dtDate == DataTypeFunctions.dtNull)
                dtDate = DataMethods.gdtGetDBValue(oClientInfo, "WorkingDate", "tdHiringTimes", "EntryID=" + rs.get_Item("EntryID").lValue, new DateTime(), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The working date is looked up in tdHiringTimes by the row's EntryID, with an empty
            // DateTime as fallback. The same date is used as both start and end of the
            // time-balance range.
            int lTimeTypeID = 0;
            if (rs.Fields.get_bItemExists("TimeTypeID"))
            {
                lTimeTypeID = rs.get_Item("TimeTypeID").lValue;
            }
            int lActivityID = -1;
            if (rs.Fields.get_bItemExists("ActivityID"))
            {
                lActivityID = rs.get_Item("ActivityID").lValue;
            }
            // The value returned by ConsumeTimeBalance replaces oPos and is the position that gets
            // added.
            oPos = ConsumeTimeBalance(oClientInfo, oSalesOrder, oPos, dtDate, dtDate, cAmount,
                3,
                lTimeTypeID, lActivityID);

            oSalesOrder.Positions.bAdd(oPos);

            // Add-ons are taken only from this row's own EntryID.
            return mbAddOns(oClientInfo, oSalesOrder, oCalculateParams, rs, new List<int> { rs.get_Item("EntryID").lValue });
        }
        #endregion

        /// <summary>
        /// Closes the current group and saves the order. lGroupPos is the index where the group's
        /// positions start. When the order has no positions, nothing is saved or written, not even
        /// a batch item row.
        /// </summary>
        private static void mSaveSalesOrder(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lBatchID, int lSupportCaseID, List<int> oHiringTimeIds,
            int lGroupPos, string sGroupText, bool bAddSumPos)
        {
            // Handlers of the ProjectsCustomerOrders/SaveSalesOrder before-event get the order,
            // batch and case IDs. They run before the position count is checked, so they may still
            // change the positions.
            DynamicObject parameters = new DynamicObject();
            parameters.set_Prop("SalesOrder", oSalesOrder);
            parameters.set_Prop("BatchID", lBatchID);
            parameters.set_Prop("SupportCaseID", lSupportCaseID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ProjectsCustomerOrders", "SaveSalesOrder", "", parameters);

            if (oSalesOrder.Positions.lCount() > 0)
            {
                // With 5 positions and lGroupPos 2, the group holds 3, so a title is inserted at
                // index 2 and a sum is optionally appended. With 3 positions it holds one, and the
                // text is merged into that position. With 2, nothing changes.
                if (oSalesOrder.Positions.lCount() - lGroupPos > 1)
                {
                    mAddSalesOrderGroupPos(oClientInfo, oSalesOrder, sGroupText, lGroupPos);
                    if (bAddSumPos)
                        mAddSalesOrderSumPos(oClientInfo, oSalesOrder);
                }
                else if (oSalesOrder.Positions.lCount() - lGroupPos == 1)
                    mAddGroupText(oSalesOrder, sGroupText);

                // Positions are renumbered after the title is inserted so that numbering follows
                // the final order of positions.
                SalesOrderMethods.gbRenumberPos(oClientInfo, oSalesOrder);

                // sollte in gbRefreshProductPrice mit sID1 gesetzt sei, wird hier aber an die Web-Intf. nochmal extra mitgegeben
                oSalesOrder.oMember.set_Prop("SupportCaseID", lSupportCaseID);
                int lOrder;

                // verschieben vor die Auftragsanlage, da wir von einer Prüfung abprallen und fehlende Anlage/Bezug der Stundeneinträge nicht wieder auf den alten Stand zurückgesetzt werden würden
                int lCustomerID = oSalesOrder.oMember.get_lProp("CustomerID");

                // automatische Zeilenumbrüche hinzufügen, da die Benutzeroberfläche diese beim Erstellen eines Auftrags macht
                mAdaptPosText(oSalesOrder);

                // If the first save call returns 0, the save is tried once more with the flag set
                // to false. A remaining 0 marks the batch item as failed.
                lOrder = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);
                if (lOrder == 0)
                    lOrder = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);

                // Every position carrying a TimeBalanceActivityID points its time-balance activity
                // row at the order's OrderID property. This loop runs whatever the save returned.
                foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                {
                    int lTimeBalanceActivityID = oPos.oMember.get_lProp("TimeBalanceActivityID");
                    if (lTimeBalanceActivityID != 0)
                    {
                        DataMethods2.glDBUpdate(oClientInfo, "tdSupportTimeBalanceActivities", "RecordID=" + oSalesOrder.oMember.get_lProp("OrderID"),
                            "ActivityID=" + lTimeBalanceActivityID);
                    }
                }

                // A message set on the order is added to the client's error list and also stored,
                // through gs2Sql with 255, as the batch item's ErrorMessage.
                string sMessage = oSalesOrder.oMember.get_sProp("Message");
                if (sMessage.bIsNotNullOrEmpty())
                    oClientInfo.oErrors.bAdd(0, sMessage);

                string sDate = DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate);
                int lState;
                StringBuilder sSQL;
                // State -1 marks a failed save and 1 a saved order; in both cases a batch item row
                // is written below.
                if (lOrder == 0)
                    lState = -1;
                else
                {
                    lState = 1;

                    // Auftrag in die HRMOrders schreiben
                    int lEntryID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMOrders");
                    // The HRM order row uses HiringID -1, EntityID 7600 and the customer ID as
                    // RecordID. The customer ID was read before saving.
                    sSQL = new StringBuilder("INSERT tdHRMOrders (EntryID,HiringID,Period,CreationDate,CreationUser,OrderID,EntityID,RecordID) ");
                    sSQL.Append("VALUES (");
                    sSQL.Append(lEntryID);
                    sSQL.Append(",-1,");
                    sSQL.Append(oClientInfo.oClientProperties.lCurrentPeriod);
                    sSQL.Append(",");
                    sSQL.Append(sDate);
                    sSQL.Append(",");
                    sSQL.Append(oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
                    sSQL.Append(",");
                    sSQL.Append(lOrder);
                    sSQL.Append(",");
                    sSQL.Append(7600);
                    sSQL.Append(",");
                    sSQL.Append(lCustomerID);
                    sSQL.Append(")");
                    DataMethods2.glDBExecute(oClientInfo, sSQL.ToString());

                    // Zeiten in der tdHiringTimes setzen
                    sSQL = new StringBuilder("UPDATE tdHiringTimes SET IsCalculated=-1,HRMOrderID=");
                    sSQL.Append(lEntryID);
                    sSQL.Append(" WHERE EntryID IN (");
                    sSQL.Append(string.Join(",", oHiringTimeIds));
                    sSQL.Append(")");
                    DataMethods2.glDBExecute(oClientInfo, sSQL.ToString());
                }

                // The batch item records the support case as ItemID, the saved order ID, or 0 when
                // saving failed, together with the state, the booking date and the message.
                int lBatchItemID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMCalculationBatchItems");
                sSQL = new StringBuilder("INSERT tdHRMCalculationBatchItems (BatchItemID,BatchID,ItemID,OrderID,CalculationStatus,CalculationDate,ErrorMessage,EntityID) ");
                sSQL.Append(" VALUES (");
                sSQL.Append(lBatchItemID);
                sSQL.Append(",");
                sSQL.Append(lBatchID);
                sSQL.Append(",");
                sSQL.Append(lSupportCaseID);
                sSQL.Append(",");
                sSQL.Append(lOrder);
                sSQL.Append(",");
                sSQL.Append(lState);
                sSQL.Append(",");
                sSQL.Append(sDate);
                sSQL.Append(",");
                sSQL.Append(sMessage.gs2Sql(255));
                sSQL.Append(",");
                sSQL.Append(7600);
                sSQL.Append(")");
                DataMethods2.glDBExecute(oClientInfo, sSQL.ToString());
            }
        }

        /// <summary>
        /// Wraps the text of every position in a div before saving, as described at the call site.
        /// </summary>
        private static void mAdaptPosText(SalesOrder oSalesOrder)
        {
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                mAdaptPosText(oPos);
        }

        private static void mAdaptPosText(SalesOrderPos oPos)
        {
            string sOldText = oPos.oMember.get_sProp("PosText");
            // Empty texts and texts already starting with <div> in any letter case are left as
            // they are, so running this twice adds no second wrapper.
            if (sOldText.bIsNotNullOrEmpty() && !sOldText.StartsWith("<div>", StringComparison.InvariantCultureIgnoreCase))
                oPos.oMember.set_Prop("PosText", "<div>" + sOldText + "</div>");
        }
    }
}
