/*
 * Turns booked time entries into sales orders and records each run as a calculation batch.
 * glCalculateSupportCasesBatch writes a batch row and reads the selected support case IDs. It
 * queries their time entries sorted by customer, case, product and price, and builds either one
 * order per case or one order per customer with a heading group per case. It can merge consecutive
 * entries with equal product and price into one summed position, and passes each order with the
 * entry IDs it consumed to mSaveSalesOrder. glCalculateBatch parses an XML request, writes a batch
 * row, creates orders per RecordID and logs one batch item per returned order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.Projects
{
    public partial class CustomerOrders
    {
        /// <summary>
        /// Always returns the batch ID, including on early exits. The batch row is inserted before
        /// any case is read, so an empty case list or a failed order setup still leaves a batch row
        /// behind. Orders saved before a failure stay saved.
        /// </summary>
        public static Int32 glCalculateSupportCasesBatch(ClientInfo oClientInfo)
        {


            // A stored value of 0 means the property is unset, so the order type falls back to the
            // plain sales order type.
            Int32 lOrderType = GeneralProperties.glGetGeneralProperty(oClientInfo, "Calculate_SupportOrders_OrderType");
            if (lOrderType == 0) 
                lOrderType = (Int32)PublicEnums.wfEnumOrderTypes.wfSalesOrder;
            Int32 lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
            // The description is the translated label, then the booking date, then the current
            // time, joined by single spaces.
            String sBatchDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, "Supportfallabrechnung") + " "
                + DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.dtBookingDate) + " "
                + DataTypeFunctions.gsCStr(DataTypeFunctions.gdtTime(System.DateTime.Now));
            // The ID is taken before the insert so it can be written into the batch row and later
            // passed to mSaveSalesOrder, which links each order to this batch.
            Int32 lBatchID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMCalculationBatches");
            System.Text.StringBuilder sbQuery = new System.Text.StringBuilder("INSERT tdHRMCalculationBatches (BatchID,UserID,BatchDesc,BatchDate,BatchPeriod,BatchType,DivisionNr,CreationDate) ");

            sbQuery.Append(" VALUES (");
            sbQuery.Append(lBatchID);
            sbQuery.Append(",");
            sbQuery.Append(oClientInfo.oClientProperties.sCurrentUser.gs2Sql());
            sbQuery.Append(",");
            sbQuery.Append(sBatchDesc.gs2Sql());
            sbQuery.Append(",");
            // BatchDate adds the current hour and minute to dtBookingDate. If the booking date
            // already carries a time part, the two are added together rather than the time being
            // replaced.
            sbQuery.Append(DataTools.gsDateTime2Sql(oClientInfo.oClientProperties.dtBookingDate.AddHours(System.DateTime.Now.Hour).AddMinutes(System.DateTime.Now.Minute)));
            sbQuery.Append(",");
            sbQuery.Append(lPeriod);
            sbQuery.Append(",");
            // The batch type comes from the calculation batch enum here, while glCalculateBatch
            // writes the literal 1 instead.
            sbQuery.Append(PublicEnums.wfEnumCalculationBatchTypes.wfCustomerOrder.glCInt());
            sbQuery.Append(",");
            sbQuery.Append(oClientInfo.oClientProperties.lDivisionNr);
            sbQuery.Append(",");
            sbQuery.Append(System.DateTime.Now.gs2Sql(true));
            sbQuery.Append(")");

            DataMethods2.glDBExecute(oClientInfo, sbQuery.ToString());

            // The client value is split on ";" into a set, so a case ID listed twice is handled
            // once. If the split yields no IDs, the batch is returned with no orders.
            HashSet<String> colCaseIDs = new HashSet<string>(StringFunctions.Split(ClientValues.gsGetClientValue(oClientInfo, "Calculation_SupportCases"), ";"));
            if (colCaseIDs.Count == 0)
                return lBatchID;

            // Three templates are read from the support case properties: one for the case heading
            // text, one used as reference text on new orders, and one for position long texts.
            String sGroupTextTemplate = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='GroupTextTemplate'");
            String sSOReferenceTextTemplate = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='HiringTimesSupportCaseSalesOrderReferenceText'");
            String sPosLangTextTemplate = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdSupportCaseGeneralProperties", "PropertyName='PosLangTextTemplate'");
            // CRLF is replaced before lone CR and lone LF, so a CR+LF pair becomes one "<br>"
            // rather than two.
            sPosLangTextTemplate = sPosLangTextTemplate.Replace(StringFunctions.vbCrLf(), "<br>");
            sPosLangTextTemplate = sPosLangTextTemplate.Replace(StringFunctions.vbCr(), "<br>");
            sPosLangTextTemplate = sPosLangTextTemplate.Replace(StringFunctions.vbLf(), "<br>");

            // The user's saved selection drives the tables, the filter clause and the flags
            // bSplitIntoSupportCases, bGroup and bShowNonCostPositions. The two time-input fields
            // are set after the tables and clause are taken; bTimeInputRounding is read by the
            // loops below.
            CalculateParams oParams = new CalculateParams(oClientInfo, User.gsGetUserPreference(oClientInfo, "SupportCalculationSelection"));
            String sTables = oParams.GetTables();
            String sClause = oParams.GetClause(oClientInfo);
            oParams.sTimeInputDefaultUnit = GeneralProperties.gsGetGeneralProperty(oClientInfo, "timeinput_base_unit");
            oParams.bTimeInputRounding = GeneralProperties.gbGetGeneralProperty(oClientInfo, "timeinput_calculation_rounding");

            System.Text.StringBuilder sbQueryFields = new System.Text.StringBuilder();
            String sQueryGroup = string.Empty;
            // CustomerID prefers the case's ReferenceCustomerID, where NULLIF turns 0 into NULL.
            // Next it tries the first active customer of the address, then any customer of the
            // address. For example, with a reference of 0, no active customer and an inactive
            // customer 17, the result is 17.
            sbQueryFields.Append("ht.EntryID,");
            sbQueryFields.Append("coalesce(NULLIF(sc.ReferenceCustomerID,0)");
            sbQueryFields.Append(",(select top 1 CustomerID from tdCustomers where AddressID=a.AddressID and InActive=0)");
            sbQueryFields.Append(",(select top 1 CustomerID from tdCustomers where AddressID=a.AddressID)) as CustomerID");
            sbQueryFields.Append(",sc.CaseID,sc.CaseDesc,sc.CaseNumber,ht.Amount,tt.ProductID,ht.TimeTypeID,tt.CalcUnit,tt.TimeTypeDesc");
            sbQueryFields.Append(",tt.TimeInputRounding,tt.TimeInputRoundUp,ta.Calculation,ht.ActivityID");
            sbQueryFields.Append(",ht.Price");
            sbQueryFields.Append(",SUM(Amount) as WorkingTimeSum");
            sbQueryFields.Append(",WorkingDate, MIN(WorkingDate) AS WorkingDateStart,MAX(WorkingDate) AS WorkingDateEnd");
            // The GROUP BY includes ht.EntryID, so rows stay per time entry. Merging several
            // entries into one position happens in the loops below, not in SQL.
            sQueryGroup = "sc.CaseID,sc.CaseDesc,sc.CaseNumber,sc.ReferenceCustomerID";
            sQueryGroup += ",ht.EntryID, ht.Amount,ht.ActivityID,ht.TimeTypeID,ht.ActivityID,ht.Price, ht.WorkingDate, ht.StartTime, ht.EndTime";
            sQueryGroup += ",a.AddressID";
            sQueryGroup += ",tt.CalcUnit,tt.TimeTypeDesc,tt.TimeInputRounding,tt.TimeInputRoundUp,tt.ProductID";
            sQueryGroup += ",ta.Calculation";

            // The long-text fields and joins are added only when a long-text template exists. Memo
            // is converted to nvarchar(max) in both the select and the GROUP BY, since SQL Server
            // requires a grouped expression to match the selected one. The INNER JOIN to project
            // activities limits rows to entries whose activity has a match there.
            if (sPosLangTextTemplate.bIsNotNullOrEmpty())
            {
                sbQueryFields.Append(",convert(nvarchar(max),ht.Memo) as Memo,ht.WorkingDate,ht.EndTime,ht.StartTime,ht.EntryDesc as HiringTimeDesc,COALESCE(ta.EntryDesc,pa.ProjectActivityDesc) as ActivityDesc,r.ResourceDesc");
                sQueryGroup += ",convert(nvarchar(max),ht.Memo)";
                sQueryGroup += ",ht.EntryDesc,ta.EntryDesc, ProjectActivityDesc,r.ResourceDesc";
                sTables += " INNER JOIN tdProjectActivities pa ON pa.ProjectActivityID=ta.ActivityID";
                sTables += " LEFT JOIN tdResources r ON ht.ResourceID=r.ResourceID";
            }
            // This sort keeps entries of the same customer, case, product and price next to each
            // other. The merge logic relies on that, because it only compares each row with the
            // row before it.
            String sQueryOrderBy = "CustomerID,sc.CaseID,tt.ProductID,ht.Price,ht.WorkingDate asc, ht.StartTime asc";

            SalesOrder oSO = null;
            List<int> colEntryID = null;
            // In split mode each case gets its own query and its own order. Otherwise one query
            // covers all cases and a new order starts whenever the customer changes.
            if (oParams.bSplitIntoSupportCases)
            {
                foreach (string sCaseID in colCaseIDs)
                {
                    //für jede ID ein Auftrag
                    Int32 lCaseID = sCaseID.glCInt();
                    // IDs that convert to 0 or less are skipped.
                    if (lCaseID <= 0)
                        continue;

                    Recordset rstBatchPositions = DataMethods.grsGetDBRecordset(oClientInfo, sbQueryFields.ToString(), sTables, sClause.gsClauseAnd("sc.CaseID=" + lCaseID), sQueryGroup,
                        sQueryOrderBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                    // A case with no matching rows produces no order.
                    if (!rstBatchPositions.EOF)
                    {
                        oSO = new SalesOrder();
                        // The customer of the first row is used for the whole order of this case.
                        Int32 lCustomerID = rstBatchPositions["CustomerID"].lValue;
                        // Any failed setup step returns at once. Remaining cases are not
                        // processed, and no order is saved for this case.
                        if (!oSO.gbNew(oClientInfo)) { return lBatchID; }
                        if (!oSO.gbInitOrderType(oClientInfo, lOrderType)) { return lBatchID; }
                        if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSO, lCustomerID)) { return lBatchID; }
                        // ReferenceText and DivisionNr are filled only when setting the customer
                        // left them empty or 0.
                        if (oSO.oMember.get_sProp("ReferenceText", "").bIsNullOrEmpty()) { oSO.oMember.set_Prop("ReferenceText", sSOReferenceTextTemplate); }
                        if (oSO.oMember.get_lProp("DivisionNr", 0) == 0) { oSO.oMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr); }
                        String sGroupText = msGetGroupText(rstBatchPositions["CaseNumber"].sValue, rstBatchPositions["CaseDesc"].sValue, sGroupTextTemplate);
                        colEntryID = new List<int>();
                        // The run is seeded from the first row so that this row goes into the
                        // "same product and price" branch and starts the first sum.
                        Int32 lProductID = rstBatchPositions["ProductID"].lValue;
                        Decimal cPrice = (Decimal)rstBatchPositions["Price"].cValue;
                        Decimal cAmount = 0, cDiscount = 0;
                        List<int> colSummedEntryID = new List<int>();
                        while (!rstBatchPositions.EOF)
                        {
                            //positions loop
                            Int32 lTimeInputRounding = rstBatchPositions["TimeInputRounding"].lValue;
                            Boolean bTimeInputRoundUp = rstBatchPositions["TimeInputRoundUp"].bValue;
                            if (oParams.bGroup)
                            {
                                // A row with the same product and price extends the current run.
                                // Its amount is rounded first and written back into the recordset,
                                // so later reads of "Amount" see the rounded value. cDiscount
                                // collects the amounts of rows whose Calculation is not -1. For
                                // example, rows of 1.0 and 0.5 with equal price give cAmount 1.5;
                                // a third row at a different price flushes 1.5 and restarts the
                                // sum with its own amount.
                                if (rstBatchPositions["ProductID"].lValue == lProductID && rstBatchPositions["Price"].cValue == cPrice)
                                {
                                    if (oParams.bTimeInputRounding)
                                        rstBatchPositions["Amount"].Value = gcRoundFromTimeType(oClientInfo, rstBatchPositions["Amount"].cValue, lTimeInputRounding, bTimeInputRoundUp);
                                    if (oParams.bShowNonCostPositions)
                                        if (rstBatchPositions["Calculation"].lValue != -1)
                                            cDiscount += rstBatchPositions["Amount"].cValue;
                                    cAmount += rstBatchPositions["Amount"].cValue;
                                }
                                else
                                {
                                    // To flush the finished run, the cursor steps back to its last
                                    // row so the helper reads that row's product and text fields.
                                    // It then steps forward again before the new run starts.
                                    // Without the step back, the new row's fields would describe
                                    // the old run.
                                    if (colSummedEntryID.Count > 0)
                                    {
                                        rstBatchPositions.MovePrevious();
                                        if (mbAddSalesOrderSumProductPos(oClientInfo, oSO, oParams, rstBatchPositions, sPosLangTextTemplate, cAmount, cDiscount, colSummedEntryID))
                                            colEntryID.AddRange(colSummedEntryID);
                                        rstBatchPositions.MoveNext();
                                        colSummedEntryID.Clear();
                                    }
                                    // The current row starts a new run. Its amount replaces the
                                    // sum instead of being added to it, and the discount restarts
                                    // from 0 or from this amount.
                                    lProductID = rstBatchPositions["ProductID"].lValue;
                                    cPrice = (Decimal)rstBatchPositions["Price"].cValue;
                                    if (oParams.bTimeInputRounding)
                                        rstBatchPositions["Amount"].Value = gcRoundFromTimeType(oClientInfo, rstBatchPositions["Amount"].cValue, lTimeInputRounding, bTimeInputRoundUp);
                                    cAmount = rstBatchPositions["Amount"].cValue;
                                    cDiscount = 0;
                                    if (oParams.bShowNonCostPositions)
                                        if (rstBatchPositions["Calculation"].lValue != -1)
                                            cDiscount = cAmount;
                                }
                                // The entry ID is added after any flush and clear, so it always
                                // belongs to the run it was summed into.
                                colSummedEntryID.Add(rstBatchPositions["EntryID"].lValue);
                            }
                            else
                            {
                                // Without grouping, each entry becomes its own position. Its ID is
                                // recorded only if the helper reports success, so only entries
                                // that reached the order are passed to mSaveSalesOrder.
                                if (mbAddSalesOrderProductPos(oClientInfo, oSO, oParams, rstBatchPositions, sPosLangTextTemplate, lTimeInputRounding, bTimeInputRoundUp))
                                    colEntryID.Add(rstBatchPositions["EntryID"].lValue);
                            }
                            rstBatchPositions.MoveNext();
                        }

                        // At EOF, MovePrevious lands on the last row, which closes the final run.
                        if (colSummedEntryID.Count > 0)
                        {
                            rstBatchPositions.MovePrevious();
                            if (mbAddSalesOrderSumProductPos(oClientInfo, oSO, oParams, rstBatchPositions, sPosLangTextTemplate, cAmount, cDiscount, colSummedEntryID))
                                colEntryID.AddRange(colSummedEntryID);
                        }

                        // Split mode saves with a group count of 0 and false as the last argument,
                        // so each order holds one case and its heading text.
                        mSaveSalesOrder(oClientInfo, oSO, lBatchID, lCaseID, colEntryID, 0, sGroupText, false);

                    }
                }
            }
            else
            {
                // Old customer, case and group text are carried across rows so that a change can
                // be detected and the previous order or case group closed.
                Int32 lOldCustomerID = 0;
                Int32 lOldCaseID = 0;
                String sOldGroup = string.Empty;


                // The query uses only the saved selection clause. The chosen cases are filtered in
                // code below.
                Recordset rstIndividual = DataMethods.grsGetDBRecordset(oClientInfo, sbQueryFields.ToString(), sTables, sClause, sQueryGroup, sQueryOrderBy, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);


                if (!rstIndividual.EOF)
                {
                    Int32 lGroupCount = 0;
                    Int32 lOldProductID = 0;
                    Decimal cOldPrice = 0;
                    Decimal cGroupAmount = 0, cGroupDiscount = 0;
                    List<int> colSummedEntryID = new List<int>();
                    while (!rstIndividual.EOF)
                    {
                        //nur die ausgewählten Fälle auswerten
                        if (!colCaseIDs.Contains(rstIndividual["CaseID"].sValue))
                        {
                            rstIndividual.MoveNext();
                            continue;
                        }
                        //bei Änderung des Kunden, neue Auftrag
                        Int32 lCustomerID = rstIndividual["CustomerID"].lValue;
                        Int32 lCaseID = rstIndividual["CaseID"].lValue;
                        Int32 lProductID = rstIndividual["ProductID"].lValue;
                        Int32 lTimeInputRounding = rstIndividual["TimeInputRounding"].lValue;
                        Boolean bTimeInputRoundUp = rstIndividual["TimeInputRoundUp"].bValue;
                        // On a new customer, the pending run is flushed into the current order and
                        // the order is saved with the last case and its group start. A new order
                        // is then set up; a failed setup returns at once.
                        if (lCustomerID != lOldCustomerID)
                        {
                            if (oSO != null)
                            {
                                //append last produkt sum pos
                                if (colSummedEntryID.Count > 0)
                                {
                                    rstIndividual.MovePrevious();
                                    if (mbAddSalesOrderSumProductPos(oClientInfo, oSO, oParams, rstIndividual, sPosLangTextTemplate, cGroupAmount, cGroupDiscount, colSummedEntryID))
                                        colEntryID.AddRange(colSummedEntryID);
                                    rstIndividual.MoveNext();
                                    colSummedEntryID.Clear();
                                }
                                //save last order
                                mSaveSalesOrder(oClientInfo, oSO, lBatchID, lOldCaseID, colEntryID, lGroupCount, sOldGroup, true);
                            }
                            oSO = new SalesOrder();
                            if (!oSO.gbNew(oClientInfo)) return lBatchID;
                            if (!oSO.gbInitOrderType(oClientInfo, lOrderType)) { return lBatchID; }
                            if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSO, lCustomerID)) { return lBatchID; }
                            if (oSO.oMember.get_sProp("ReferenceText", "").bIsNullOrEmpty()) { oSO.oMember.set_Prop("ReferenceText", sSOReferenceTextTemplate); }

                            // lGroupCount goes back to 0 because the new order has no positions
                            // yet.
                            lOldCustomerID = lCustomerID;
                            colEntryID = new List<int>();
                            lGroupCount = 0;

                        }

                        // On a new case, the pending run is flushed first. Then the positions
                        // added since lGroupCount are counted: more than one gets a group heading
                        // and a sum position, exactly one gets the group text attached, and none
                        // adds nothing. For example, lGroupCount 3 and 5 positions gives 2, which
                        // adds a heading and a sum.
                        if (lCaseID != lOldCaseID)
                        {
                            if (colSummedEntryID.Count > 0)
                            {
                                rstIndividual.MovePrevious();
                                if (mbAddSalesOrderSumProductPos(oClientInfo, oSO, oParams, rstIndividual, sPosLangTextTemplate, cGroupAmount, cGroupDiscount, colSummedEntryID))
                                    colEntryID.AddRange(colSummedEntryID);
                                rstIndividual.MoveNext();
                                colSummedEntryID.Clear();
                            }
                            //1 pos  = caption, >1 pos = gruppens
                            if ((oSO.Positions.lCount() - lGroupCount) > 1)
                            {
                                mAddSalesOrderGroupPos(oClientInfo, oSO, sOldGroup, lGroupCount);
                                mAddSalesOrderSumPos(oClientInfo, oSO);
                            }
                            else
                                if ((oSO.Positions.lCount() - lGroupCount) == 1)
                                mAddGroupText(oSO, sOldGroup);

                            // The new position count marks where this case's positions begin, for
                            // the check made at the next case change.
                            lGroupCount = oSO.Positions.lCount();
                            lOldCaseID = lCaseID;
                            sOldGroup = msGetGroupText(rstIndividual["CaseNumber"].sValue, rstIndividual["CaseDesc"].sValue, sGroupTextTemplate);
                            cGroupAmount = 0;
                            cGroupDiscount = 0;
                            // Product and price are seeded from the case's first row so that this
                            // row extends, rather than flushes, a run.
                            lOldProductID = lProductID;
                            cOldPrice = (Decimal)rstIndividual["Price"].cValue;
                        }
                        // Merging works as in split mode, but uses the cGroup* and lOld*
                        // variables, which are also reset whenever the case changes.
                        if (oParams.bGroup)
                        {
                            if (lProductID == lOldProductID && rstIndividual["Price"].cValue == cOldPrice)
                            {
                                if (oParams.bTimeInputRounding)
                                    rstIndividual["Amount"].Value = gcRoundFromTimeType(oClientInfo, rstIndividual["Amount"].cValue, lTimeInputRounding, bTimeInputRoundUp);
                                if (oParams.bShowNonCostPositions)
                                    if (rstIndividual["Calculation"].lValue != -1)
                                        cGroupDiscount += rstIndividual["Amount"].cValue;
                                cGroupAmount += rstIndividual["Amount"].cValue;
                            }
                            else
                            {
                                if (colSummedEntryID.Count > 0)
                                {
                                    rstIndividual.MovePrevious();
                                    if (mbAddSalesOrderSumProductPos(oClientInfo, oSO, oParams, rstIndividual, sPosLangTextTemplate, cGroupAmount, cGroupDiscount, colSummedEntryID))
                                        colEntryID.AddRange(colSummedEntryID);
                                    rstIndividual.MoveNext();
                                    colSummedEntryID.Clear();
                                }
                                cGroupDiscount = 0;
                                if (oParams.bTimeInputRounding)
                                    rstIndividual["Amount"].Value = gcRoundFromTimeType(oClientInfo, rstIndividual["Amount"].cValue, lTimeInputRounding, bTimeInputRoundUp);
                                cGroupAmount = rstIndividual["Amount"].cValue;
                                if (oParams.bShowNonCostPositions)
                                    if (rstIndividual["Calculation"].lValue != -1)
                                        cGroupDiscount = cGroupAmount;
                                lOldProductID = lProductID;
                                cOldPrice = (Decimal)rstIndividual["Price"].cValue;
                            }
                            colSummedEntryID.Add(rstIndividual["EntryID"].lValue);
                        }
                        else
                        {
                            //positionen einzeln übernehmen
                            //product pos, discount pos
                            if (mbAddSalesOrderProductPos(oClientInfo, oSO, oParams, rstIndividual, sPosLangTextTemplate, lTimeInputRounding, bTimeInputRoundUp))
                                colEntryID.Add(rstIndividual["EntryID"].lValue);
                        }
                        rstIndividual.MoveNext();
                    }

                    //append last produkt sum pos
                    if (oSO != null)
                    {
                        if (colSummedEntryID.Count > 0)
                        {
                            rstIndividual.MovePrevious();
                            if (mbAddSalesOrderSumProductPos(oClientInfo, oSO, oParams, rstIndividual, sPosLangTextTemplate, cGroupAmount, cGroupDiscount, colSummedEntryID))
                                colEntryID.AddRange(colSummedEntryID);
                        }

                        mSaveSalesOrder(oClientInfo, oSO, lBatchID, lOldCaseID, colEntryID, lGroupCount, sOldGroup, (colCaseIDs.Count > 1));
                    }
                }
            }
            return lBatchID;
        }

        /// <summary>
        /// Rounds cAmount when time-input rounding is on. cDiscount is set to the possibly rounded
        /// amount only when non-cost positions are shown and bCalculate is false; in every other
        /// case it is 0.
        /// </summary>
        private static void mCalculateQuantity(ClientInfo oClientInfo, ref Decimal cAmount, ref Decimal cDiscount, Boolean bTimeInputRounding, Boolean bShowNonCostPositions, Int32 lIntervalMin, Boolean bRoundUp, Boolean bCalculate)
        {
            if (bTimeInputRounding)
                cAmount = gcRoundFromTimeType(oClientInfo, cAmount, lIntervalMin, bRoundUp);
            if (bShowNonCostPositions && !bCalculate)
                cDiscount = cAmount;
            else
                cDiscount = 0;
        }

        /// <summary>
        /// Returns 0 when the XML cannot be parsed, after logging the parser's reason, and writes
        /// no batch. Otherwise it returns the new batch ID. Each missing option node leaves its
        /// default of 0, false or "".
        /// </summary>
        public static Int32 glCalculateBatch(ClientInfo oClientInfo, String sXML)
        {
            XmlDocument oCalculationData = new XmlDocument();
            if (!oCalculationData.loadXML(sXML))
            {
                oClientInfo.LogSysEvent(StringFunctions.vbCrLf() + "gbCalculateBatch: " + oCalculationData.parseError.reason + StringFunctions.vbCrLf());
                return 0;
            }

            XmlNode oNode = oCalculationData.documentElement.selectSingleNode("Period");
            Int32 lPeriod = 0;
            if (oNode != null)
                lPeriod = DataTypeFunctions.glCInt(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Mode");
            Int32 lMode = 0;
            if (oNode != null)
                lMode = DataTypeFunctions.glCInt(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("EntityID");
            Int32 lEntityID = 0;
            if (oNode != null)
                lEntityID = DataTypeFunctions.glCInt(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_Activities");
            Boolean bCalculateActivities = false;
            if (oNode != null)
                bCalculateActivities = DataTypeFunctions.gbCBool(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_Resources");
            Boolean bCalculateResources = false;
            if (oNode != null)
                bCalculateResources = DataTypeFunctions.gbCBool(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_Days");
            Boolean bCalculateDays = false;
            if (oNode != null)
                bCalculateDays = DataTypeFunctions.gbCBool(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_OrderBy1");
            String sOrder1 = "";
            if (oNode != null)
                sOrder1 = DataTypeFunctions.gsCStr(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_OrderBy2");
            String sOrder2 = "";
            if (oNode != null)
                sOrder2 = DataTypeFunctions.gsCStr(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_OrderBy3");
            String sOrder3 = "";
            if (oNode != null)
                sOrder3 = DataTypeFunctions.gsCStr(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_OrderBy4");
            String sOrder4 = "";
            if (oNode != null)
                sOrder4 = DataTypeFunctions.gsCStr(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_AddOns");
            Boolean bCalculateAddOns = false;
            if (oNode != null)
                bCalculateAddOns = DataTypeFunctions.gbCBool(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_GroupAddOns");
            Boolean bGroupAddOns = false;
            if (oNode != null)
                bGroupAddOns = DataTypeFunctions.gbCBool(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_AddOnGroupDesc");
            String sGroupAddOnDescription = "";
            if (oNode != null)
                sGroupAddOnDescription = DataTypeFunctions.gsCStr(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_SetCustomerDivision");
            Boolean bSetCustomerDivision = false;
            if (oNode != null)
                bSetCustomerDivision = DataTypeFunctions.gbCBool(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_ShowNonCostPositions");
            Boolean bShowNonCostPositions = false;
            if (oNode != null)
                bShowNonCostPositions = DataTypeFunctions.gbCBool(oNode.text);
            Boolean bAllDivisionsOrders = false;
            oNode = oCalculationData.documentElement.selectSingleNode("Calculation_AllDivisionsOrders");
            if (oNode != null)
                bAllDivisionsOrders = DataTypeFunctions.gbCBool(oNode.text);

            String sBatchDesc;
            // EntityID 1100 selects the customer label here and the customer order builder below;
            // every other value uses the project label and builder.
            switch (lEntityID)
            {
                case 1100:
                    sBatchDesc = "Kundenabrechnung";
                    break;
                default:
                    sBatchDesc = "Projektabrechnung";
                    break;
            }

            // A missing or 0 period falls back to the client's current period.
            if (lPeriod == 0)
            {
                lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
            }
            sBatchDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, sBatchDesc) + " "
                + DataTypeFunctions.gsCStr(oClientInfo.oClientProperties.dtBookingDate) + " "
                + DataTypeFunctions.gsCStr(DataTypeFunctions.gdtTime(System.DateTime.Now));

            Int32 lBatchID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMCalculationBatches");


            // The $n$ placeholders are replaced one by one; string values go through gsStr2Sql and
            // numbers through ToString. BatchType is the literal 1 here.
            String sQuery = "INSERT tdHRMCalculationBatches (BatchID,UserID,BatchDesc,BatchDate,BatchPeriod,BatchType,DivisionNr,CreationDate) "
                + " VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$)";
            sQuery = sQuery.Replace("$1$", lBatchID.ToString());
            sQuery = sQuery.Replace("$2$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser));
            sQuery = sQuery.Replace("$3$", DataTools.gsStr2Sql(sBatchDesc));
            sQuery = sQuery.Replace("$4$", DataTools.gsDateTime2Sql(oClientInfo.oClientProperties.dtBookingDate.AddHours(System.DateTime.Now.Hour).AddMinutes(System.DateTime.Now.Minute)));
            sQuery = sQuery.Replace("$5$", lPeriod.ToString());
            sQuery = sQuery.Replace("$6$", "1"); //Leistungsabrechnung
            sQuery = sQuery.Replace("$7$", oClientInfo.oClientProperties.lDivisionNr.ToString());
            sQuery = sQuery.Replace("$8$", System.DateTime.Now.gs2Sql(true));

            DataMethods2.glDBExecute(oClientInfo, sQuery);
            // StartDate and EndDate are read after the batch insert. They default to
            // DateTime.MinValue when the node is missing.
            oNode = oCalculationData.documentElement.selectSingleNode("StartDate");
            System.DateTime dtStartDate = DateTime.MinValue;
            if (oNode != null)
                dtStartDate = DataTypeFunctions.gdtCDate(oNode.text);

            oNode = oCalculationData.documentElement.selectSingleNode("EndDate");
            System.DateTime dtEndDate = DateTime.MinValue;
            if (oNode != null)
                dtEndDate = DataTypeFunctions.gdtCDate(oNode.text);

            XmlNodeList colIDs = oCalculationData.documentElement.selectNodes("RecordID");
            Int32 lProjectID;
            foreach (XmlNode oRoot in colIDs)
            {
                lProjectID = DataTypeFunctions.glCInt(oRoot.text);
                // The order type is read for each record, and the before-event may change it. The
                // value read back from the event object, with a default of 0, is the one passed
                // on.
                Int32 lOrderType = GeneralProperties.glGetGeneralProperty(oClientInfo, "Calculate_CustomerOrders_OrderType");
                if (lOrderType == 0)
                    lOrderType = (Int32)PublicEnums.wfEnumOrderTypes.wfSalesOrder;
                DynamicObject oBeforeCreateOrders = new DynamicObject();
                oBeforeCreateOrders.set_Prop("OrderType", lOrderType);
                oBeforeCreateOrders.set_Prop("XML", sXML);
                oBeforeCreateOrders.set_Prop("RecordID", lProjectID);
                oBeforeCreateOrders.set_Prop("EntityID", lEntityID);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "Projects", "CreateOrders", "", oBeforeCreateOrders);
                lOrderType = oBeforeCreateOrders.get_lProp("OrderType", 0);

                List<CustomerOrder> colCustomerOrders;
                switch (lEntityID)
                {
                    case 1100:
                        colCustomerOrders = moCreateCustomerOrder(oClientInfo, lProjectID, dtStartDate, dtEndDate, lEntityID, lOrderType, lMode, bCalculateActivities, bCalculateAddOns, bCalculateResources, bGroupAddOns, sGroupAddOnDescription, bSetCustomerDivision, bShowNonCostPositions);
                        break;
                    default:
                        colCustomerOrders = moCreateProjectOrder(oClientInfo, lProjectID, dtStartDate, dtEndDate, lEntityID, lOrderType, lMode, bCalculateActivities, bCalculateAddOns, bCalculateResources, bCalculateDays, sOrder1, sOrder2, sOrder3, sOrder4, bGroupAddOns, sGroupAddOnDescription, bShowNonCostPositions, bAllDivisionsOrders);
                        break;
                }

                // A null result writes no batch item for this record.
                if (colCustomerOrders == null)
                    continue;

                Int32 lBatchItemID, lStatus;
                foreach (CustomerOrder entry in colCustomerOrders)
                {
                    // An order ID above 0 is logged with status 1 and anything else with -1,
                    // together with the entry's error text. ItemID is the record ID, so one record
                    // that yields several orders gets several item rows.
                    if (entry.lOrderID > 0)
                        lStatus = 1;
                    else
                        lStatus = -1;

                    lBatchItemID = RecordID.glGetNextRecordID(oClientInfo, "tdHRMCalculationBatchItems");

                    sQuery = "INSERT tdHRMCalculationBatchItems (BatchItemID,BatchID,ItemID,OrderID,CalculationStatus,CalculationDate,ErrorMessage,EntityID) "
                        + " VALUES ($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$)";
                    sQuery = sQuery.Replace("$1$", lBatchItemID.ToString());
                    sQuery = sQuery.Replace("$2$", lBatchID.ToString());
                    sQuery = sQuery.Replace("$3$", lProjectID.ToString());
                    sQuery = sQuery.Replace("$4$", entry.lOrderID.ToString());
                    sQuery = sQuery.Replace("$5$", lStatus.ToString());
                    // CalculationDate is the booking date, not the current time.
                    sQuery = sQuery.Replace("$6$", DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate));
                    sQuery = sQuery.Replace("$7$", entry.sError.gs2Sql(255));
                    sQuery = sQuery.Replace("$8$", lEntityID.ToString());
                    DataMethods2.glDBExecute(oClientInfo, sQuery);
                }
            }
            return lBatchID;
        }

        public static bool gbCalculateHiring(ClientInfo oClientInfo, Int32 lHiringID, DateTime dtStartDate, DateTime dtEndDate)
        {

            Int32 lBatchItemStatus = 0;
            Int32 lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdHirings", "HiringID=" + lHiringID);
            return lBatchItemStatus > 0;
        }


    }
}
