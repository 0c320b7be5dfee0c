/*
 * Recomputes, for each resource and resource group in the current planning view, the maximum
 * seconds available per day and stores them in the per-user temp tables. bGetItemList builds a
 * semicolon-separated list of "Resources_<id>" and "ResourceGroups_<id>" items from
 * tsTempPPSPlanning and the resource tables. bProcessItem then takes one item, walks every day
 * from txtDateFrom to txtDateTo, computes that day's time and updates or inserts one row per user,
 * item and date. The open and close hooks do nothing and return true.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class ProcessRefreshResourceTimes : IServerProcess
    {
        /// <summary>
        /// Temp tables whose rows are keyed by UserInitials; the INSERT statements below name the
        /// two result tables literally, so renaming a constant does not change those inserts.
        /// </summary>
        private const string TEMPTABLE = "tsTempPPSPlanning";
        private const string TEMPTABLERESOURCE = "tsTempPPSPlanningResources";
        private const string TEMPTABLERESOURCEGROUP = "tsTempPPSPlanningResourceGroups";

        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            return true;
        }

        /// <summary>
        /// Resource items are listed first, then group items, and bFirst is shared by both loops so
        /// a separator also falls between the two sections.
        /// </summary>
        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            FastString oItemList = new FastString();
            Recordset rsRessources;

            bool bFirst = true;
            int lResourceID = 0;
            int lResourceGroupID = 0;
            string sOptionalFilter = "";

            try
            {
                // A missing or unparsable txtResourceID falls back to 0, which means no
                // restriction to a single resource.
                lResourceID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "//txtResourceID", ""));
            }
            catch
            {
                lResourceID = 0;
            }

            if (lResourceID != 0)
            {
                // When one resource is chosen, its group is looked up so the group list below
                // narrows to that one group as well.
                lResourceGroupID = DataMethods.glGetDBValue(oClientInfo, "ResourceGroupID", "tdResources", "ResourceID=" + lResourceID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sOptionalFilter = "ResourceID=" + lResourceID.ToString();
            }

            // Distinct resource IDs are read from the temp planning table, narrowed only by the
            // optional single-resource filter.
            rsRessources = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT ResourceID", TEMPTABLE, sOptionalFilter, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rsRessources.EOF)
            {
                if (!bFirst) oItemList.bAppend(";");
                oItemList.bAppend("Resources_" + rsRessources.get_Item("ResourceID").sValue);
                bFirst = false;
                rsRessources.MoveNext();
            }

            sOptionalFilter = "";
            if (lResourceGroupID != 0) sOptionalFilter = "ResourceGroupID=" + lResourceGroupID.ToString();
            // The group filter is renamed to rg.ResourceGroupID to fit the join alias, then ANDed
            // with a clause keeping groups the user's temp rows reference directly, through one of
            // their resources, or through a resource catalog; group 0 is always excluded.
            sOptionalFilter = DataTools.gsClauseAnd(StringFunctions.Replace(sOptionalFilter, "ResourceGroupID", "rg.ResourceGroupID", false), 
                "(rg.ResourceGroupID IN (SELECT ResourceGroupID FROM tsTempPPSPlanning WHERE UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ") OR " +
                "r.ResourceID IN (select resourceid from tsTempPPSPlanning WHERE UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + ") OR " +
                "r.ResourceID IN (select resourceiD from tdResourceCatalogResources where ResourceCatalogID IN (SELECT ResourceCatalogID FROM tsTempPPSPlanning WHERE UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "))) " +
                "AND rg.ResourceGroupID<>0");
            // The LEFT JOIN keeps groups without resources, and DISTINCT collapses the one row per
            // member resource the join produces; groups come out sorted by description.
            rsRessources = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT rg.ResourceGroupID,rg.ResourceGroupDesc", "tdResourceGroups rg " +
                "LEFT JOIN tdResources r ON rg.ResourceGroupID=r.ResourceGroupID", sOptionalFilter, "", "rg.ResourceGroupDesc ASC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rsRessources.EOF)
            {
                if (!bFirst) oItemList.bAppend(";");
                oItemList.bAppend("ResourceGroups_" + rsRessources.get_Item("ResourceGroupID").sValue);
                bFirst = false;
                rsRessources.MoveNext();
            }

            sItemList = oItemList.sString;

            return true;
        }

        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            // The item ID is split on "_": the first part picks the branch, compared in lower
            // case, and the second is the numeric ID.
            string sAffectedType = StringFunctions.Split(sItemID, "_")[0];
            string sAffectedID = StringFunctions.Split(sItemID, "_")[1];

            DateTime dStart = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "//txtDateFrom", ""));
            DateTime dEnd = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "//txtDateTo", ""));
            DateTime dSingleDate;
            DateTime dPeriodEnd;
            int lTime;
            string sWhere;

            // The end date is moved one day forward and then back one second, so the loop includes
            // the To day. Example: From day 1, To day 3 gives dEnd day 4 00:00 and dPeriodEnd day
            // 3 23:59:59, so days 1, 2 and 3 are processed; a To date before From processes
            // nothing.
            dEnd = dEnd.AddDays(1);
            dPeriodEnd = dEnd.AddSeconds(-1);

            for (dSingleDate = dStart; dSingleDate < dPeriodEnd; dSingleDate = dSingleDate.AddDays(1))
            {
                // Reset for each day, since the group branch adds member times into it.
                lTime = 0;

                if (sAffectedType.ToLower() == "resources")
                {
                    // A Resource object is created and initialized again for each day before
                    // asking its daily maximum time-model time.
                    dorrador.TalsaLor.Resources.Resource oResource = new dorrador.TalsaLor.Resources.Resource();
                    int resourceId = DataTypeFunctions.glCInt(sAffectedID);
                    oResource.bInit(oClientInfo, ref resourceId);
                    lTime = oResource.lGetDayMaxTimeModelTime(dSingleDate);

                    // The same condition serves the existence check and the update, so a row is
                    // updated when present and inserted otherwise.
                    sWhere = "UserInitials=$1 AND ResourceID=$2 AND AllocationDate=$3";
                    sWhere = StringFunctions.Replace(sWhere, "$1", oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), true);
                    sWhere = StringFunctions.Replace(sWhere, "$2", DataTypeFunctions.glCInt(sAffectedID), true);
                    sWhere = StringFunctions.Replace(sWhere, "$3", dSingleDate.gs2Sql(), true);

                    if (DataMethods.gbDBExists(oClientInfo, "*", TEMPTABLERESOURCE, sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        DataMethods2.glDBUpdate(oClientInfo, TEMPTABLERESOURCE, "MaxAvailableSeconds=" + lTime.ToString(), sWhere);
                    else
                    {
                        // sWhere is reused here to hold the complete INSERT statement.
                        sWhere = "INSERT INTO tsTempPPSPlanningResources(UserInitials,ResourceID,AllocationDate,MaxAvailableSeconds)VALUES($1,$2,$3,$4)";
                        sWhere = StringFunctions.Replace(sWhere, "$1", oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), true);
                        sWhere = StringFunctions.Replace(sWhere, "$2", DataTypeFunctions.glCInt(sAffectedID), true);
                        sWhere = StringFunctions.Replace(sWhere, "$3", dSingleDate.gs2Sql(), true);
                        sWhere = StringFunctions.Replace(sWhere, "$4", lTime, true);
                        DataMethods2.glDBExecute(oClientInfo, sWhere);
                    }
                }
                else if (sAffectedType.ToLower() == "resourcegroups")
                {
                    // Groups flagged as comprehensive survey use their own fixed capacity instead
                    // of the sum of their members.
                    if (DataMethods.gbDBExists(oClientInfo, "*", "tdResourceGroups", "ResourceGroupID=" + DataTypeFunctions.glCInt(sAffectedID).ToString() + " AND IsComprehensiveSurvey<>0", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        Recordset rsInfo = DataMethods.grsGetDBRecordset(oClientInfo, "CompTimeValue,CompTimeUnit,CompTimeModelID", "tdResourceGroups", "ResourceGroupID=" + DataTypeFunctions.glCInt(sAffectedID).ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        // If the group's time model marks this date as not available, the day's
                        // time is 0.
                        if (DataMethods.gbDBExists(oClientInfo, "*", "tdTimeModelEntries", "TimeModelID=" + rsInfo.get_Item("CompTimeModelID").lValue.ToString() + " AND IsDate=" + DataTools.gsDate2Sql(dSingleDate) + " AND Available=0", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)) lTime = 0;
                        else
                        {
                            // The value is scaled by the unit factor looked up by unit name; a
                            // missing or zero factor counts as 1. Example: CompTimeValue 8 with
                            // UnitFactor 3600 stores 28800.
                            decimal lFactor = DataMethods.gcGetDBValue(oClientInfo, "UnitFactor", "tdTimeUnits", "UnitName=" + DataTools.gsStr2Sql(rsInfo.get_Item("CompTimeUnit").sValue), 0M, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (lFactor == 0) lFactor = 1M;
                            lTime = DataTypeFunctions.glCInt(rsInfo.get_Item("CompTimeValue").cValue * lFactor);
                        }
                    }
                    else
                    {
                        Recordset lResources;

                        lTime = 0;
                        // Otherwise the day's time is the sum over the group's active resources; a
                        // group without active resources stores 0.
                        lResources = DataMethods.grsGetDBRecordset(oClientInfo, "ResourceID", "tdResources", "ResourceGroupID=" + DataTypeFunctions.glCInt(sAffectedID).ToString() + " AND InActive=0", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                        while (!lResources.EOF)
                        {
                            dorrador.TalsaLor.Resources.Resource oResource = new dorrador.TalsaLor.Resources.Resource();
                            int resourceId = DataTypeFunctions.glCInt(lResources.get_Item("ResourceID").lValue);
                            oResource.bInit(oClientInfo, ref resourceId);
                            lTime = lTime + oResource.lGetDayMaxTimeModelTime(dSingleDate);
                            lResources.MoveNext();
                        }
                    }

                    // Same update-or-insert pattern as for resources, against the group result
                    // table.
                    sWhere = "UserInitials=$1 AND ResourceGroupID=$2 AND AllocationDate=$3";
                    sWhere = StringFunctions.Replace(sWhere, "$1", oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), true);
                    sWhere = StringFunctions.Replace(sWhere, "$2", DataTypeFunctions.glCInt(sAffectedID), true);
                    sWhere = StringFunctions.Replace(sWhere, "$3", dSingleDate.gs2Sql(), true);

                    if (DataMethods.gbDBExists(oClientInfo, "*", TEMPTABLERESOURCEGROUP, sWhere, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        DataMethods2.glDBUpdate(oClientInfo, TEMPTABLERESOURCEGROUP, "MaxAvailableSeconds=" + lTime.ToString(), sWhere);
                    else
                    {
                        sWhere = "INSERT INTO tsTempPPSPlanningResourceGroups(UserInitials,ResourceGroupID,AllocationDate,MaxAvailableSeconds)VALUES($1,$2,$3,$4)";
                        sWhere = StringFunctions.Replace(sWhere, "$1", oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), true);
                        sWhere = StringFunctions.Replace(sWhere, "$2", DataTypeFunctions.glCInt(sAffectedID), true);
                        sWhere = StringFunctions.Replace(sWhere, "$3", dSingleDate.gs2Sql(), true);
                        sWhere = StringFunctions.Replace(sWhere, "$4", lTime, true);
                        DataMethods2.glDBExecute(oClientInfo, sWhere);
                    }
                }
            }

            return true;
        }
    }
}
