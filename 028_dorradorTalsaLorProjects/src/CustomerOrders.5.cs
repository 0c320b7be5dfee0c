/*
 * Turns hiring-time records into HTML position text and prices hiring times for customers,
 * projects and support cases, with helpers that round hours to minute intervals and save a sales
 * order. msGetPosText builds a filtered query over tdHiringTimes, sorts it with the column list
 * from sGetSQLOrderBy, and writes a header line whenever a grouping column that is not split
 * changes value. For each record it fills a stored template and appends the result, then raises an
 * after-event whose handler may replace the text. The price methods dispatch on entity ID 1100,
 * 6100 or 7600; support-case and project pricing first resolve a customer and then price the
 * product linked to the time type. mcRoundFromTimeType reads a time type's rounding settings from
 * the database and passes them to gcRoundFromTimeType.
 */
using dorrador.Sys.Data;
using System;
using System.Linq;
using static dorrador.Sys.Data.PublicEnums;
using formData = dorrador.Sys.Data;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Projects
{
    public partial class CustomerOrders
    {

        /// <summary>
        /// Translates the stored add-on group description into the requested language through the
        /// shared Dictionary lookup.
        /// </summary>
        private static string msGetAddOnGroupDesc(ClientInfo oClientInfo, string sAddOnGroupDesc
            , string sLanguage)
        {
            return Dictionary.gsTranslateUserLanguage(oClientInfo, sAddOnGroupDesc, sLanguage);
        }

        /// <summary>
        /// Returns the text as HTML fragments joined with "&lt;br&gt;" and "&amp;nbsp;". The split
        /// flags decide whether a column filters the query (split) or becomes a group header in the
        /// text (not split). Any exception is logged, and the method then returns an empty string.
        /// </summary>
        private static string msGetPosText(ClientInfo oClientInfo, bool bProjectOrder, int lRecordID
            , int lMode, int lTimeTypeID, int lActivityID
            , string sOrderBy1, string sOrderBy2, string sOrderBy3, string sOrderBy4
            , bool bSplitIntoActivity = true, bool bSplitIntoResources2 = true, bool bSplitIntoDays = true
            , int lEntityID = 1100, int lResourceID = 0, DateTime dtWorkingDate = default(DateTime)
            , DateTime dtStartDate = default(DateTime), DateTime dtEndDate = default(DateTime))
        {
            string sPosText = "";

            try
            {
                // The filter always limits rows to the record, the entity and the time type, and
                // requires IsRunning=2. For example, with bSplitIntoActivity true and lActivityID
                // 5 it adds " AND tdHiringTimes.ActivityID=5". The day filter is added only when
                // splitting by days and a working date is given, and the resource filter only when
                // splitting by resources and lResourceID is not 0.
                string sWhereSQL = " tdHiringTimes.RecordID = " + lRecordID.ToString()
                    + " AND tdHiringTimes.EntityID =" + lEntityID.ToString()
                    + " AND tdHiringTimes.IsRunning=2 AND tdHiringTimes.TimeTypeID=" + lTimeTypeID.ToString()
                    + BasicFunctions.IIf(bSplitIntoActivity, " AND tdHiringTimes.ActivityID=" + lActivityID.ToString(), "")
                    + BasicFunctions.IIf(bSplitIntoDays && dtWorkingDate != DataTypeFunctions.dtNull, " AND WorkingDate=" + DataTools.gsDate2Sql(dtWorkingDate), "")
                    + BasicFunctions.IIf(bSplitIntoResources2 && lResourceID != 0, " AND tdHiringTimes.ResourceID=" + lResourceID.ToString(), "");
                // The start and end bounds are inclusive. They are added whenever they are not
                // dtNull, whatever the split flags are.
                sWhereSQL += BasicFunctions.IIf(dtStartDate != DataTypeFunctions.dtNull, " AND WorkingDate >=" + DataTools.gsDate2Sql(dtStartDate), "")
                    + BasicFunctions.IIf(dtEndDate != DataTypeFunctions.dtNull, " AND WorkingDate <=" + DataTools.gsDate2Sql(dtEndDate), "");

                // Mode 0 keeps only rows not yet calculated, and mode 1 adds no filter. Modes 10
                // and 11 keep activities with Calculation=-1, and modes 20 and 21 keep activities
                // whose Calculation is null or 0. The even modes also drop calculated rows. Any
                // other value adds nothing, the same as mode 1.
                switch (lMode)
                {
                    case 0:
                        sWhereSQL += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 ";
                        break;
                    case 1:

                        break;
                    case 10:
                        sWhereSQL += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 AND tdHiringTimeTypeActivities.Calculation=-1 ";
                        break;
                    case 11:
                        sWhereSQL += " AND tdHiringTimeTypeActivities.Calculation=-1 ";
                        break;
                    case 20:
                        sWhereSQL += " AND ISNULL(tdHiringTimes.IsCalculated,0)=0 AND ISNULL(tdHiringTimeTypeActivities.Calculation,0)=0 ";
                        break;
                    case 21:
                        sWhereSQL += " AND ISNULL(tdHiringTimeTypeActivities.Calculation,0)=0 ";
                        break;
                }

                // No items are excluded here, so only empty entries and duplicates are removed
                // from the four sort columns.
                string sOrderBy = sGetSQLOrderBy(oClientInfo, sOrderBy1, sOrderBy2, sOrderBy3, sOrderBy4, "");

                // ResourceID is selected only when not splitting by resources. The WHERE clause
                // repeats the activity join condition, so rows with no matching time-type activity
                // (NULL after the left join) are dropped. ORDER BY is left off when no sort column
                // was given.
                string sSQL = "SELECT tdHiringTimes.TimeTypeID,TimeTypeShort,TimeTypeDesc,tdHiringTimeTypeActivities.ActivityID,tdHiringTimeTypes.ProductID,tdHiringTimes.EntryDesc AS PosText,Memo,ProjectActivityDesc,WorkingDate,StartTime,EndTime,ResourceDesc"
                    + BasicFunctions.IIf(!bSplitIntoResources2, ",tdHiringTimes.ResourceID ", "")
                    + " FROM tdHiringTimes LEFT JOIN tdResources ON tdHiringTimes.ResourceID=tdResources.ResourceID"
                    + " LEFT JOIN tdHiringTimeTypes ON tdHiringTimes.TimeTypeID=tdHiringTimeTypes.TimeTypeID"
                    + " LEFT JOIN tdHiringTimeTypeActivities ON tdHiringTimeTypeActivities.TimeTypeID=tdHiringTimes.TimeTypeID AND tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID "
                    + " LEFT JOIN tdProjectActivities ON tdProjectActivities.ProjectActivityID=tdHiringTimeTypeActivities.ActivityID "
                    + "  WHERE tdHiringTimeTypeActivities.ActivityID=tdHiringTimes.ActivityID AND " + sWhereSQL
                    + BasicFunctions.IIf(sOrderBy.Length > 0, " ORDER BY " + sOrderBy, "");
                Recordset rs = DataMethods.grsGetDBRecordsetDirect(oClientInfo, sSQL);

                // The last printed value of each grouping column. A header is written only when
                // the current row's value differs from this.
                string sLastActivity = "";
                string sLastResource = "";
                string sLastWorkingDate = "";
                string sWithoutHeaderOldGroupStr = "";
                string sWithoutHeaderNewGroupStr = "";
                string sWithoutHeaderNewGroupStrDate = "";
                // The nesting depth of each column's header, where -1 means no header is produced
                // for that column.
                int lSplitActivity = -1;
                int lSplitResource = -1;
                int lSplitWorkingDate = -1;

                // The items are compared as exact strings, so a column produces headers only if it
                // was passed in exactly the form tested below. sGetSQLOrderBy joins with bare
                // commas, so no spaces need trimming.
                string[] sOrderItems = sOrderBy.Split(new char[] { ',' });

                // Depth follows the position among the non-split columns in sort order. For
                // example, with "WorkingDate,tdResources.ResourceDesc" and neither days nor
                // resources split, the date gets depth 0 and the resource depth 1, so resource
                // headers are indented by one "&nbsp;&nbsp;".
                int lCounter = 0;
                for (int i = 0; i <= sOrderItems.Length - 1; i++)
                {
                    if (!bSplitIntoActivity && sOrderItems[i] == "tdProjectActivities.ProjectActivityDesc") { lSplitActivity = lCounter; lCounter++; }
                    if (!bSplitIntoResources2 && sOrderItems[i] == "tdResources.ResourceDesc") { lSplitResource = lCounter; lCounter++; }
                    if (!bSplitIntoDays && sOrderItems[i] == "WorkingDate") { lSplitWorkingDate = lCounter; lCounter++; }
                }

                // Headers are indented unless the general property timeinput_calculation_noindent
                // is set.
                bool bIndent = !GeneralProperties.gbGetGeneralProperty(oClientInfo, "timeinput_calculation_noindent");

                while (!rs.EOF)
                {
                    // These are reset on each row, so only groups whose value changed on this row
                    // are written.
                    sWithoutHeaderNewGroupStr = "";
                    sWithoutHeaderNewGroupStrDate = "";
                    sWithoutHeaderOldGroupStr = "";

                    if (lSplitActivity > -1)
                    {
                        if (!bSplitIntoActivity)
                        {
                            // An empty description never starts a new group and never updates the
                            // last value.
                            if (rs["ProjectActivityDesc"].sValue.bIsNotNullOrEmpty() && rs["ProjectActivityDesc"].sValue != sLastActivity)
                            {
                                if (bIndent) for (int i = 0; i <= lSplitActivity - 1; i++) sWithoutHeaderOldGroupStr += "&nbsp;&nbsp;";
                                sWithoutHeaderOldGroupStr += rs["ProjectActivityDesc"].sValue;
                                sLastActivity = rs["ProjectActivityDesc"].sValue;
                                // A change in an outer group clears the remembered value of each
                                // deeper group, so the deeper header is printed again under the
                                // new parent even if its own value is unchanged.
                                if (lSplitActivity < lSplitResource) sLastResource = "";
                                if (lSplitActivity < lSplitWorkingDate) sLastWorkingDate = "";
                            }
                        }
                    }
                    if (lSplitResource > -1)
                    {
                        if (!bSplitIntoResources2)
                        {
                            if (rs["ResourceDesc"].sValue.bIsNotNullOrEmpty() && rs["ResourceDesc"].sValue != sLastResource)
                            {
                                if (bIndent) for (int i = 0; i <= lSplitResource - 1; i++) sWithoutHeaderNewGroupStr += "&nbsp;&nbsp;";
                                sWithoutHeaderNewGroupStr += rs["ResourceDesc"].sValue;
                                sLastResource = rs["ResourceDesc"].sValue;
                                if (lSplitResource < lSplitActivity) sLastActivity = "";
                                if (lSplitResource < lSplitWorkingDate) sLastWorkingDate = "";
                            }
                        }
                    }
                    if (lSplitWorkingDate > -1)
                    {
                        if (!bSplitIntoDays)
                        {
                            // Change is detected on the raw string value, but the header shows
                            // dtValue.ToString(), which uses the current culture's date format.
                            if (rs["WorkingDate"].sValue.bIsNotNullOrEmpty() && rs["WorkingDate"].sValue != sLastWorkingDate)
                            {
                                if (bIndent) for (int i = 0; i <= lSplitWorkingDate - 1; i++) sWithoutHeaderNewGroupStrDate += "&nbsp;&nbsp;";
                                sWithoutHeaderNewGroupStrDate += rs["WorkingDate"].dtValue.ToString();
                                sLastWorkingDate = rs["WorkingDate"].sValue;
                                if (lSplitWorkingDate < lSplitActivity) sLastActivity = "";
                                if (lSplitWorkingDate < lSplitResource) sLastResource = "";
                            }
                        }
                    }


                    // Headers are emitted in ORDER BY order, so the outer group comes first. Each
                    // header starts a new line unless the text is still empty.
                    for (int i = 0; i <= sOrderItems.Length - 1; i++)
                    {
                        switch (sOrderItems[i])
                        {
                            case "tdProjectActivities.ProjectActivityDesc":
                                if (sWithoutHeaderOldGroupStr.Length > 0)
                                {
                                    if (sPosText.bIsNotNullOrEmpty()) sPosText += "<br>";
                                    sPosText += sWithoutHeaderOldGroupStr;
                                }
                                break;
                            case "tdResources.ResourceDesc":
                                if (sWithoutHeaderNewGroupStr.Length > 0)
                                {
                                    if (sPosText.bIsNotNullOrEmpty()) sPosText += "<br>";
                                    sPosText += sWithoutHeaderNewGroupStr;
                                }
                                break;
                            case "WorkingDate":
                                if (sWithoutHeaderNewGroupStrDate.Length > 0)
                                {
                                    if (sPosText.bIsNotNullOrEmpty()) sPosText += "<br>";
                                    sPosText += sWithoutHeaderNewGroupStrDate;
                                }
                                break;
                        }
                    }

                    string sTemplate = "";

                    // The template is read from tdGeneralProperties again for every record, using
                    // the project template or the customer template depending on bProjectOrder.
                    if (bProjectOrder)
                    {
                        sTemplate = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "PropertyName='ProjectPosLangTextTemplate'"
                                , "", SysConsts.SQLNET);
                    }
                    else
                    {
                        sTemplate = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdGeneralProperties", "PropertyName='CustomerPosLangTextTemplate'"
                                , "", SysConsts.SQLNET);
                    }
                    // CRLF is replaced before the lone CR and LF, so each Windows line break
                    // becomes one "<br>" and not two. Spaces become "&nbsp;" before the
                    // placeholders are filled, so spaces inside field values stay ordinary spaces.
                    sTemplate = sTemplate.Replace(StringFunctions.vbCrLf(), "<br>");
                    sTemplate = sTemplate.Replace(StringFunctions.vbCr(), "<br>");
                    sTemplate = sTemplate.Replace(StringFunctions.vbLf(), "<br>");
                    sTemplate = sTemplate.Replace(" ", "&nbsp;");

                    // With an empty template a row adds nothing, and the text contains only group
                    // headers.
                    if (sTemplate.bIsNotNullOrEmpty())
                    {
                        string sTemp = sTemplate;
                        // Placeholders: $1 entry text, $2 time type, $3 activity, $4 working date,
                        // $5 and $6 start and end time, $7 resource, $8 memo.
                        sTemp = sTemp.Replace("$1", rs["PosText"].sValue);
                        sTemp = sTemp.Replace("$2", rs["TimeTypeDesc"].sValue);
                        sTemp = sTemp.Replace("$3", rs["ProjectActivityDesc"].sValue);
                        // $4 becomes empty when the recordset has no WorkingDate field.
                        if (rs.Fields.get_bItemExists("WorkingDate")) sTemp = sTemp.Replace("$4", rs["WorkingDate"].sValue);
                        else sTemp = sTemp.Replace("$4", string.Empty);
                        // Only the time-of-day part of StartTime and EndTime is shown, formatted
                        // as 24-hour HH:mm:ss.
                        sTemp = sTemp.Replace("$5", rs["StartTime"].dtValue.ToString("HH:mm:ss"));
                        sTemp = sTemp.Replace("$6", rs["EndTime"].dtValue.ToString("HH:mm:ss"));
                        sTemp = sTemp.Replace("$7", rs["ResourceDesc"].sValue);
                        sTemp = sTemp.Replace("$8", msReplaceBreaks(rs["Memo"].sValue));

                        // The filled template is appended directly, with no separator, so the
                        // template itself must supply any line break between records.
                        sPosText += sTemp;
                    }

                    rs.MoveNext();
                }

                // Event handlers receive the SQL and the text built so far, and the PosText
                // property is read back as the final result.
                DynamicObject dynParams = new DynamicObject();
                dynParams.set_Prop("Query", sSQL);
                dynParams.set_Prop("PosText", sPosText);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "ProjectCustomerOrders", "GetPosText", "", dynParams);
                sPosText = dynParams.get_sProp("PosText", "");


                return sPosText;
            }
            catch (Exception Ex)
            {
                // The logged message names CustomerCalc.msGetPosText. Callers receive an empty
                // string on failure.
                oClientInfo.LogSysEvent("Error in CustomerCalc.msGetPosText:" + Ex.Message);
                return "";
            }
        }




        private static int mlMarkTimesAsCalculated(ClientInfo oClientInfo, int lBatchID, int lOrderID
             , DateTime dtStartDate = default(DateTime), DateTime dtEndDate = default(DateTime)
             , int lRecordID = -1, int lEntityID = 1100
             , int lSalesOrderTypeID = 3, int lMode = 0
             , bool bSplitIntoActivities = true, bool bCalculateAddOns = true , bool bSplitIntoResources = true
             , bool bGroupAddOns = true, string sAddOnGroupDesc = "", bool bSetCustomerDivision = true
             , bool bShowNonCostPositions = true)
        {
            return 0;
        }

        /// <summary>
        /// Returns the result of saving the order, or 0 when no order object could be created.
        /// </summary>
        private static int mlTransformOrder(ClientInfo oClientInfo, int lOrderID, bool bIgnoreState = true
                    , int lOrderType = 1)
        {

            // The order ID is passed as a string. bIgnoreState is passed through unchanged to the
            // creation call.
            dorrador.TalsaLor.Sales.Orders.SalesOrder oSalesOrder
                = dorrador.TalsaLor.Sales.Orders.SalesOrderMethods2.goCreateSalesOrder(oClientInfo, lOrderType
                    , DataTypeFunctions.gsCStr(lOrderID), 0, bIgnoreState);

            int lRetVal = 0;

            if (oSalesOrder != null)
            {
                // DivisionNr is copied from tdSalesOrders before recalculating (0 if no row is
                // found), so the recalculation sees the stored division.
                oSalesOrder.oMember.set_Prop("DivisionNr"
                    , DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdSalesOrders"
                    , "OrderID=" + lOrderID.ToString(), 0, SysConsts.SQLNET));
                dorrador.TalsaLor.Sales.Orders.SalesOrderMethods.gbRecalcOrder(oClientInfo, oSalesOrder);

                // The order is saved with true first. The call with false runs only when the first
                // call returns 0, and its result is then returned.
                lRetVal = dorrador.TalsaLor.Sales.Orders.SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);
                if (lRetVal == 0) lRetVal = dorrador.TalsaLor.Sales.Orders.SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
            }

            return lRetVal;
        }



        /// <summary>
        /// A missing time type yields interval 0 and round-up false, which takes the default branch
        /// of gcRoundFromTimeType: minutes are kept with no interval rounding.
        /// </summary>
        private static decimal mcRoundFromTimeType(ClientInfo oClientInfo, decimal dHours, int lTimeTypeID)
        {
            int lIntervalMin = DataMethods.glGetDBValue(oClientInfo, "TimeInputRounding", "tdHiringTimeTypes"
                                                        , "TimeTypeID=" + lTimeTypeID.ToString(), 0, SysConsts.SQLNET);
            bool bRoundUp = DataTypeFunctions.gbCBool(DataMethods.glGetDBValue(oClientInfo, "TimeInputRoundUp", "tdHiringTimeTypes"
                                        , "TimeTypeID=" + lTimeTypeID.ToString(), 0, SysConsts.SQLNET));

            return gcRoundFromTimeType(oClientInfo, dHours, lIntervalMin, bRoundUp);
        }


        /// <summary>
        /// Rounds a duration in hours to an interval of 5, 10, 15, 30 or 60 minutes, either down
        /// (bUp false) or up. Any other interval keeps the whole minutes as they are. The result
        /// has two decimals, and 0 is returned if anything throws.
        /// </summary>
        public static decimal gcRoundFromTimeType(ClientInfo oClientInfo, decimal dHours, int lIntervalMin, bool bUp)
        {
            try
            {
                // Works in whole minutes. For example, 1.25 hours gives lMin 75.
                int lMin = DataTypeFunctions.glCInt(dHours * 60);
                // dHours2 holds the whole hours, and lMinRest the minutes beyond them. For 75
                // minutes that is 1 hour and a rest of 15.
                decimal dHours2 = DataTypeFunctions.gcRound(DataTypeFunctions.gcCCur(lMin / DataTypeFunctions.gcCCur(60)), 0);
                int lMinRest = lMin - DataTypeFunctions.glCInt(dHours2) * 60;

                // Rounding down adds the largest interval multiple not above the rest. With
                // interval 10, a rest of 15 falls in [10,20), so 10/60 is added and 1.25 becomes
                // 1.1667, giving 1.17 after formatting. Only rests from 0 to 59 match a bracket,
                // and any other rest leaves the whole hours unchanged.
                if (!bUp)
                {
                    switch (lIntervalMin)
                    {
                        case 5:
                            if (lMinRest < 5 && lMinRest >= 0) dHours2 = dHours2;
                            else if (lMinRest < 10 && lMinRest >= 5) dHours2 += 5 / (decimal)60;
                            else if (lMinRest < 15 && lMinRest >= 10) dHours2 += 10 / (decimal)60;
                            else if (lMinRest < 20 && lMinRest >= 15) dHours2 += 15 / (decimal)60;
                            else if (lMinRest < 25 && lMinRest >= 20) dHours2 += 20 / (decimal)60;
                            else if (lMinRest < 30 && lMinRest >= 25) dHours2 += 25 / (decimal)60;
                            else if (lMinRest < 35 && lMinRest >= 30) dHours2 += 30 / (decimal)60;
                            else if (lMinRest < 40 && lMinRest >= 35) dHours2 += 35 / (decimal)60;
                            else if (lMinRest < 45 && lMinRest >= 40) dHours2 += 40 / (decimal)60;
                            else if (lMinRest < 50 && lMinRest >= 45) dHours2 += 45 / (decimal)60;
                            else if (lMinRest < 55 && lMinRest >= 50) dHours2 += 50 / (decimal)60;
                            else if (lMinRest < 60 && lMinRest >= 55) dHours2 += 55 / (decimal)60;
                            break;

                        case 10:
                            if (lMinRest < 10 && lMinRest >= 0) dHours2 = dHours2;
                            else if (lMinRest < 20 && lMinRest >= 10) dHours2 += 10 / (decimal)60;
                            else if (lMinRest < 30 && lMinRest >= 20) dHours2 += 20 / (decimal)60;
                            else if (lMinRest < 40 && lMinRest >= 30) dHours2 += 30 / (decimal)60;
                            else if (lMinRest < 50 && lMinRest >= 40) dHours2 += 40 / (decimal)60;
                            else if (lMinRest < 60 && lMinRest >= 50) dHours2 += 50 / (decimal)60;
                            break;

                        case 15:
                            if (lMinRest < 15 && lMinRest >= 0) dHours2 = dHours2;
                            else if (lMinRest < 30 && lMinRest >= 15) dHours2 += 15 / (decimal)60;
                            else if (lMinRest < 45 && lMinRest >= 30) dHours2 += 30 / (decimal)60;
                            else if (lMinRest < 60 && lMinRest >= 45) dHours2 += 45 / (decimal)60;
                            break;

                        case 30:
                            if (lMinRest < 30 && lMinRest >= 0) dHours2 = dHours2;
                            else if (lMinRest < 60 && lMinRest >= 30) dHours2 += 30 / (decimal)60;
                            break;

                        case 60:
                            // With a 60-minute interval the rest is dropped and only the whole
                            // hours remain.
                            dHours2 = dHours2;
                            break;

                        default:
                            // Intervals not listed (including 0) add the rest back, so the value
                            // is only rounded to whole minutes.
                            dHours2 += ((decimal)lMinRest / (decimal)60);
                            break;
                    }
                }
                else
                {
                    // Rounding up adds the smallest interval multiple not below the rest. A rest
                    // of 0 matches no bracket and adds nothing. With interval 15, a rest of 15
                    // adds 15/60, so 75 minutes stays 1.25. With interval 5, a rest of 58 adds
                    // 60/60, a full hour.
                    switch (lIntervalMin)
                    {
                        case 5:
                            if (lMinRest <= 5 && lMinRest > 0) dHours2 += 5 / (decimal)60;
                            else if (lMinRest <= 10 && lMinRest > 5) dHours2 += 10 / (decimal)60;
                            else if (lMinRest <= 15 && lMinRest > 10) dHours2 += 15 / (decimal)60;
                            else if (lMinRest <= 20 && lMinRest > 15) dHours2 += 20 / (decimal)60;
                            else if (lMinRest <= 25 && lMinRest > 20) dHours2 += 25 / (decimal)60;
                            else if (lMinRest <= 30 && lMinRest > 25) dHours2 += 30 / (decimal)60;
                            else if (lMinRest <= 35 && lMinRest > 30) dHours2 += 35 / (decimal)60;
                            else if (lMinRest <= 40 && lMinRest > 35) dHours2 += 40 / (decimal)60;
                            else if (lMinRest <= 45 && lMinRest > 40) dHours2 += 45 / (decimal)60;
                            else if (lMinRest <= 50 && lMinRest > 45) dHours2 += 50 / (decimal)60;
                            else if (lMinRest <= 55 && lMinRest > 50) dHours2 += 55 / (decimal)60;
                            else if (lMinRest <= 60 && lMinRest > 55) dHours2 += 60 / (decimal)60;
                            break;

                        case 10:
                            if (lMinRest <= 10 && lMinRest > 0) dHours2 += 10 / (decimal)60;
                            else if (lMinRest <= 20 && lMinRest > 10) dHours2 += 20 / (decimal)60;
                            else if (lMinRest <= 30 && lMinRest > 20) dHours2 += 30 / (decimal)60;
                            else if (lMinRest <= 40 && lMinRest > 30) dHours2 += 40 / (decimal)60;
                            else if (lMinRest <= 50 && lMinRest > 40) dHours2 += 50 / (decimal)60;
                            else if (lMinRest <= 60 && lMinRest > 50) dHours2 += 60 / (decimal)60;
                            break;

                        case 15:
                            if (lMinRest <= 15 && lMinRest > 0) dHours2 += 15 / (decimal)60;
                            else if (lMinRest <= 30 && lMinRest > 15) dHours2 += 30 / (decimal)60;
                            else if (lMinRest <= 45 && lMinRest > 30) dHours2 += 45 / (decimal)60;
                            else if (lMinRest <= 60 && lMinRest > 45) dHours2 += 60 / (decimal)60;
                            break;

                        case 30:
                            if (lMinRest <= 30 && lMinRest > 0) dHours2 += 30 / (decimal)60;
                            else if (lMinRest <= 60 && lMinRest > 30) dHours2 += 60 / (decimal)60;
                            break;

                        case 60:
                            // As in the down branch, the rest is dropped, so a 60-minute interval
                            // never rounds up.
                            dHours2 = dHours2;
                            break;

                        default:
                            dHours2 += ((decimal)lMinRest / (decimal)60);
                            break;
                    }
                }

                // Formatting to two decimals and converting back limits the result to two places,
                // so 1/6 hour appears as 0.17.
                return DataTypeFunctions.gcCCur(DataTypeFunctions.gsFormatNumber(dHours2, 2));
            }
            catch
            {
                return decimal.Zero;
            }
        }



        /// <summary>
        /// Joins up to four sort columns with commas and no spaces. Empty entries, repeats of an
        /// earlier column and any item in the semicolon-separated exclude list are skipped. For
        /// example, ("WorkingDate", "tdResources.ResourceDesc", "WorkingDate", "", "") gives
        /// "WorkingDate,tdResources.ResourceDesc". The arguments must not be null, because .Length
        /// and .Split are called on them.
        /// </summary>
        private static string sGetSQLOrderBy(ClientInfo oClientInfo, string sOrderBy1, string sOrderBy2, string sOrderBy3, string sOrderBy4
            , string sExcludeItems)
        {
            string sOrderBy = "";
            string[] sExclude = sExcludeItems.Split(new char[] { ';' });

            List<string> sLstOrderBy = new List<string>();
            if (sOrderBy1.Length > 0 && !sExclude.Contains(sOrderBy1)) sLstOrderBy.Add(sOrderBy1);
            if (sOrderBy2.Length > 0 && !sLstOrderBy.Contains(sOrderBy2) && !sExclude.Contains(sOrderBy2)) sLstOrderBy.Add(sOrderBy2);
            if (sOrderBy3.Length > 0 && !sLstOrderBy.Contains(sOrderBy3) && !sExclude.Contains(sOrderBy3)) sLstOrderBy.Add(sOrderBy3);
            if (sOrderBy4.Length > 0 && !sLstOrderBy.Contains(sOrderBy4) && !sExclude.Contains(sOrderBy4)) sLstOrderBy.Add(sOrderBy4);

            foreach (string OrderBy in sLstOrderBy)
            {
                if (sOrderBy.Length > 0) sOrderBy += ",";
                sOrderBy += OrderBy;
            }
            return sOrderBy;
        }

        /// <summary>
        /// Entity 1100 prices by customer, 6100 by project and 7600 by support case. Any other
        /// entity returns 0.
        /// </summary>
        public static decimal gcGetHiringTimePrice(ClientInfo oClientInfo, int lEntityID, int lRecordID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;

            switch (lEntityID)
            {
                case 1100:
                    cPrice = gcGetHiringTimePriceCustomer(oClientInfo, lRecordID, lTimeTypeID, cAmount);
                    break;

                case 6100:
                    cPrice = gcGetHiringTimePriceProject(oClientInfo, lRecordID, lTimeTypeID, cAmount);
                    break;

                case 7600:
                    cPrice = gcGetHiringTimePriceSupportCase(oClientInfo, lRecordID, lTimeTypeID, cAmount);
                    break;
            }

            return cPrice;
        }

        /// <summary>
        /// The same dispatch, but it returns the currency together with the price. Entity 6100 uses
        /// gGetHiringTimePriceProject. An unknown entity gives an empty currency and 0.
        /// </summary>
        public static KeyValuePair<string, decimal> gGetHiringTimePrice(ClientInfo oClientInfo, int lEntityID, int lRecordID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;
            string sCurrency = string.Empty;

            switch (lEntityID)
            {
                case 1100:
                    return gGetHiringTimePriceCustomer(oClientInfo, lRecordID, lTimeTypeID, cAmount);

                case 6100:
                    return gGetHiringTimePriceProject(oClientInfo, lRecordID, lTimeTypeID, cAmount);

                case 7600:
                    return gGetHiringTimePriceSupportCase(oClientInfo, lRecordID, lTimeTypeID, cAmount);
            }

            return new KeyValuePair<string, decimal>(sCurrency, cPrice);
        }

        /// <summary>
        /// Unlike the decimal-only variant, this customer lookup does not check
        /// ReferenceCustomerID. It takes an active customer at the case's address, otherwise any
        /// customer at that address. A zero amount or no customer gives an empty currency and 0.
        /// </summary>
        public static KeyValuePair<string, decimal> gGetHiringTimePriceSupportCase(ClientInfo oClientInfo, int lSupportCaseID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;
            string sCurrency = string.Empty;

            if (cAmount != decimal.Zero)
            {
                int lCustomerID = DataMethods.glGetDBValue(oClientInfo,
                    "coalesce((select top 1 CustomerID from tdCustomers where AddressID=sc.AddressID and InActive=0), " +
                    "(select top 1 CustomerID from tdCustomers where AddressID=sc.AddressID))",
                    "tdSupportCases sc", "sc.CaseID=" + lSupportCaseID.ToString(), 0, SysConsts.SQLNET);

                if (lCustomerID != 0)
                    return gGetHiringTimePriceCustomer(oClientInfo, lCustomerID, lTimeTypeID, cAmount);

            }
            return new KeyValuePair<string, decimal>(sCurrency, cPrice);
        }

        /// <summary>
        /// ReferenceCustomerID is tried first. NULLIF turns 0 into NULL so that the coalesce falls
        /// through to the active customer at the case's address, and then to any customer there. If
        /// none is found, the price is 0.
        /// </summary>
        public static decimal gcGetHiringTimePriceSupportCase(ClientInfo oClientInfo, int lSupportCaseID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;

            if (cAmount != decimal.Zero)
            {
                int lCustomerID = DataMethods.glGetDBValue(oClientInfo,
                    "coalesce(NULLIF(ReferenceCustomerID,0),(select top 1 CustomerID from tdCustomers where AddressID=sc.AddressID and InActive=0), " +
                    "(select top 1 CustomerID from tdCustomers where AddressID=sc.AddressID))",
                    "tdSupportCases sc", "sc.CaseID=" + lSupportCaseID.ToString(), 0, SysConsts.SQLNET);

                if (lCustomerID != 0)
                    return gcGetHiringTimePriceCustomer(oClientInfo, lCustomerID, lTimeTypeID, cAmount);

            }
            return cPrice;
        }

        /// <summary>
        /// The product and calculation unit come from the time type. A missing time type, a
        /// ProductID of 0 or less, or a zero amount or customer gives 0. The currency is looked up
        /// only when the price is not zero, so a zero price always comes with an empty currency.
        /// </summary>
        public static KeyValuePair<string, decimal> gGetHiringTimePriceCustomer(ClientInfo oClientInfo, int lCustomerID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;
            string sCurrency = string.Empty;

            if (cAmount != decimal.Zero && lCustomerID != 0)
            {
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID, CalcUnit", "tdHiringTimeTypes", "TimeTypeID=" + lTimeTypeID.ToString()
                        , "", "", SysConsts.SQLNET);

                if (!rs.EOF)
                {
                    int lProductID = rs["ProductID"].lValue;
                    if (lProductID > 0)
                    {
                        string sCalcUnit = rs["CalcUnit"].sValue;
                        cPrice = dorrador.TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(
                                oClientInfo, lCustomerID, lProductID, cAmount, 0, sCalcUnit);

                        if (cPrice != decimal.Zero)
                            sCurrency = DataMethods.gsGetDBValue(oClientInfo, "CurrencyUnit", "tdCustomers",
                                "CustomerID=" + lCustomerID.ToString(), "", SysConsts.SQLNET);
                    }
                }
            }
            return new KeyValuePair<string, decimal>(sCurrency, cPrice);
        }

        /// <summary>
        /// Same product lookup as gGetHiringTimePriceCustomer, but it returns only the price and
        /// never reads the customer's currency.
        /// </summary>
        public static decimal gcGetHiringTimePriceCustomer(ClientInfo oClientInfo, int lCustomerID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;

            if (cAmount != decimal.Zero && lCustomerID != 0)
            {
                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID, CalcUnit", "tdHiringTimeTypes", "TimeTypeID=" + lTimeTypeID.ToString()
                        , "", "", SysConsts.SQLNET);

                if (!rs.EOF)
                {
                    int lProductID = rs["ProductID"].lValue;
                    if (lProductID > 0)
                    {
                        string sCalcUnit = rs["CalcUnit"].sValue;
                        cPrice = dorrador.TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(
                                oClientInfo, lCustomerID, lProductID, cAmount, 0, sCalcUnit);
                    }
                }

            }

            return cPrice;
        }

        /// <summary>
        /// Unlike the customer variant, this still prices when the project has no customer. In that
        /// case the currency stays empty, the price type false and the taxation 0. The price is
        /// taken at the client's booking date with the project ID passed along.
        /// </summary>
        public static decimal gcGetHiringTimePriceProject(ClientInfo oClientInfo, int lProjectID, int lTimeTypeID, decimal cAmount)
        {
            decimal cPrice = (decimal)0;

            if (cAmount != decimal.Zero)
            {
                int lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdProjects", "ProjectID=" + lProjectID.ToString(), 0, SysConsts.SQLNET);

                string sCurrencyUnit = string.Empty;
                bool bPriceType = false;
                int lTaxation = 0;

                if (lCustomerID != 0)
                {
                    Recordset rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "PriceType,Taxation,CurrencyUnit", "tdCustomers", "CustomerID=" + lCustomerID.ToString()
                            , "", "", SysConsts.SQLNET);

                    if (!rsCustomer.EOF)
                    {
                        sCurrencyUnit = rsCustomer["CurrencyUnit"].sValue;
                        bPriceType = rsCustomer["PriceType"].bValue;
                        lTaxation = rsCustomer["Taxation"].lValue;
                    }
                }

                Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ProductID, CalcUnit", "tdHiringTimeTypes", "TimeTypeID=" + lTimeTypeID.ToString()
                        , "", "", SysConsts.SQLNET);

                if (!rs.EOF)
                {
                    int lProductID = rs["ProductID"].lValue;
                    if (lProductID > 0)
                    {
                        string sCalcUnit = rs["CalcUnit"].sValue;
                        // lConversionMode is passed by reference with 2, and whatever the call
                        // writes back is not used afterwards.
                        int lConversionMode = 2;
                        cPrice = dorrador.TalsaLor.Sales.Prices.SalesPrices.gcGetProductPrice(
                                oClientInfo, lCustomerID, lProductID, cAmount, sCurrencyUnit, bPriceType,
                                oClientInfo.oClientProperties.dtBookingDate,
                                lTaxation, ref lConversionMode,
                                lProjectID, 0, sCalcUnit, -1);
                    }
                }

            }

            return cPrice;
        }

    }

}
