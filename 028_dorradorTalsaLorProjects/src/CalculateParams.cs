/*
 * Reads a calculation filter form, passed as an XML string, into typed properties, then turns
 * those properties into the FROM list and WHERE text of a SQL query over support-case hiring
 * times. The constructor does all the parsing. GetTables and GetClause only read the properties
 * afterwards. The aliases sc, ht, a, tt and ta set up by GetTables are the ones GetClause refers
 * to, so the two strings must be used together.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Main.Dictionary;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.TalsaLor.Projects
{
    public class CalculateParams
    {
        public string sStartDate { get; set; }
        /// <summary>
        /// Converted on every read rather than stored. GetClause compares the result with
        /// DateTime.MinValue to decide whether a start bound is added, and does the same with
        /// dtEndDate.
        /// </summary>
        public DateTime dtStartDate => DataTypeFunctions.gdtCDate(sStartDate);
        public string sEndDate { get; set; }
        public DateTime dtEndDate => DataTypeFunctions.gdtCDate(sEndDate);
        public string sCustomerNumberFrom { get; set; }
        public string sCustomerNumberTo { get; set; }
        public string sCustomerGroupName { get; set; }
        public bool bCustomerSubGroups { get; set; }
        public string sCustomerGroupTree { get; set; }
        /// <summary>
        /// Zero means no case-state filter in GetClause. Zero in lResourceID likewise means no
        /// resource filter.
        /// </summary>
        public int lSupportCaseState { get; set; }
        public int lResourceID { get; set; }
        public bool bSplitIntoSupportCases { get; set; }
        public bool bShowNonCostPositions { get; set; }
        public bool bSupportCaseClosed { get; set; }
        public bool bCalculateAddOns { get; set; }
        public bool bGroupAddOns { get; set; }
        public string sAddOnGroupDesc { get; set; }
        public bool bGroup { get; set; }
        public string sTimeInputDefaultUnit { get; set; }
        public bool bTimeInputRounding { get; set; }

        public CalculateParams(ClientInfo oClientInfo, string sCalculationSelection)
        {
            if (!string.IsNullOrEmpty(sCalculationSelection))
            {
                XmlDocument oXMLDoc = new XmlDocument();
                if (!oXMLDoc.loadXML(sCalculationSelection))
                    oClientInfo.LogSysEvent("CalculateParams: " + oXMLDoc.parseError.reason);
                else
                {
                    XmlNode oNode = null;

                    oNode = oXMLDoc.selectSingleNode("//*/txtStartDate");
                    if (oNode != null)
                        sStartDate = oNode.text;
                    oNode = oXMLDoc.selectSingleNode("//*/txtEndDate");
                    if (oNode != null)
                        sEndDate = oNode.text;
                    oNode = oXMLDoc.selectSingleNode("//*/txtCustomerFromExt");
                    if (oNode != null)
                        sCustomerNumberFrom = oNode.text;
                    oNode = oXMLDoc.selectSingleNode("//*/txtCustomerToExt");
                    if (oNode != null)
                        sCustomerNumberTo = oNode.text;
                    oNode = oXMLDoc.selectSingleNode("//*/cboCustomerGroup");
                    if (oNode != null)
                    {
                        sCustomerGroupName = oNode.text;
                        // The sub-group checkbox is only read once a group name is given. The
                        // group tree is fetched from tdCustomerGroups only when that box is set;
                        // otherwise sCustomerGroupTree stays unset.
                        if (sCustomerGroupName.bIsNotNullOrEmpty())
                        {
                            oNode = oXMLDoc.selectSingleNode("//*/chkCustomerSubGroups");
                            if (oNode != null)
                            {
                                // The other checkboxes count as set only for the text "-1", but
                                // any non-empty text turns this one on.
                                bCustomerSubGroups = oNode.text.bIsNotNullOrEmpty();
                                if (bCustomerSubGroups)
                                    sCustomerGroupTree = DataMethods.gsGetDBValue(oClientInfo, "CustomerGroupTree", "tdCustomerGroups", "CustomerGroupName=" + sCustomerGroupName.gs2Sql());
                            }
                        }
                    }
                    oNode = oXMLDoc.selectSingleNode("//*/chkSplitIntoSupportCases");
                    if (oNode != null)
                        bSplitIntoSupportCases = oNode.text == "-1";
                    oNode = oXMLDoc.selectSingleNode("//*/chkGroup");
                    if (oNode != null)
                        bGroup = oNode.text == "-1";
                    oNode = oXMLDoc.selectSingleNode("//*/chkShowNonCostPositions");
                    if (oNode != null)
                        bShowNonCostPositions = oNode.text == "-1";
                    oNode = oXMLDoc.selectSingleNode("//*/chkSupportCaseClosed");
                    if (oNode != null)
                        bSupportCaseClosed = oNode.text == "-1";
                    oNode = oXMLDoc.selectSingleNode("//*/txtSupportCaseState");
                    if (oNode != null)
                        lSupportCaseState = DataTypeFunctions.glCInt(oNode.text);
                    oNode = oXMLDoc.selectSingleNode("//*/chkCalculateAddOns");
                    if (oNode != null)
                        bCalculateAddOns = oNode.text == "-1";
                    // This must come after chkCalculateAddOns is read. The grouping option is only
                    // taken when add-on calculation is on, and the description only when grouping
                    // is on too.
                    if (bCalculateAddOns)
                    {
                        oNode = oXMLDoc.selectSingleNode("//*/chkGroupAddOns");
                        if (oNode != null)
                            bGroupAddOns = oNode.text == "-1";
                        if (bGroupAddOns)
                        {
                            oNode = oXMLDoc.selectSingleNode("//*/txtAddOnGroupDesc");
                            if (oNode != null)
                                sAddOnGroupDesc = oNode.text;
                            // An absent or empty description falls back to a fixed default text,
                            // so sAddOnGroupDesc is never empty when bGroupAddOns is true.
                            if (sAddOnGroupDesc.bIsNullOrEmpty())
                                sAddOnGroupDesc = "Zulagen";
                        }
                    }
                    oNode = oXMLDoc.selectSingleNode("//*/txtResourceID");
                    if (oNode != null)
                        lResourceID = DataTypeFunctions.glCInt(oNode.text);
                }
            }
        }

        /// <summary>
        /// All joins are inner joins. A hiring time without a matching support case, address, time
        /// type or type/activity pair is therefore left out.
        /// </summary>
        public string GetTables()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("tdSupportCases sc");
            sb.Append(" INNER JOIN tdHiringTimes ht on sc.CaseID= ht.RecordID");
            sb.Append(" INNER JOIN tdAddresses a ON sc.AddressID = a.AddressID");
            sb.Append(" INNER JOIN tdHiringTimeTypes tt ON tt.TimeTypeID=ht.TimeTypeID");
            sb.Append(" INNER JOIN tdHiringTimeTypeActivities ta ON ta.ActivityID=ht.ActivityID AND ta.TimeTypeID=ht.TimeTypeID");
            return sb.ToString();
        }

        public string GetClause(ClientInfo oClientInfo)
        {
            // These base conditions are always present. Every later filter is joined on with AND,
            // and the optional ones pass a flag that decides whether they are added.
            string sClause = "tt.ProductID<>0 AND ht.EntityID=7600 AND ht.Amount>0 AND ISNULL(ht.IsCalculated,0)=0 AND ht.EndTime IS NOT NULL";
            sClause = sClause.gsClauseAnd("ht.WorkingDate>=" + dtStartDate.gs2Sql(), dtStartDate > DateTime.MinValue);
            sClause = sClause.gsClauseAnd("ht.WorkingDate<=" + dtEndDate.gs2Sql(), dtEndDate > DateTime.MinValue);
            // Customer filters go into an EXISTS subquery on tdCustomers. It matches a customer
            // either by the case's address or by its reference customer.
            string sCustomerClause = "(c.AddressID=a.AddressID OR c.CustomerID=sc.ReferenceCustomerID)";
            sCustomerClause = sCustomerClause.gsClauseAnd("c.CustomerNumber>=" + sCustomerNumberFrom.gs2Sql(), sCustomerNumberFrom.bIsNotNullOrEmpty());
            sCustomerClause = sCustomerClause.gsClauseAnd("c.CustomerNumber<=" + sCustomerNumberTo.gs2Sql(), sCustomerNumberTo.bIsNotNullOrEmpty());
            if (sCustomerGroupName.bIsNotNullOrEmpty())
            {
                // Without sub-groups the group must match exactly. With sub-groups the match is a
                // prefix on CustomerGroupTree: a tree value T selects every group whose tree
                // starts with T, including the group itself. If no tree was found, it falls back
                // to the exact match.
                if (!bCustomerSubGroups)
                    sCustomerClause = sCustomerClause.gsClauseAnd("c.CustomerGroup=" + sCustomerGroupName.gs2Sql());
                else if (sCustomerGroupTree.bIsNotNullOrEmpty())
                    sCustomerClause = sCustomerClause.gsClauseAnd("c.CustomerGroup IN (SELECT CustomerGroupName FROM tdCustomerGroups WHERE CustomerGroupTree LIKE " + (sCustomerGroupTree + "%").gs2Sql() + ")");
                else
                    sCustomerClause = sCustomerClause.gsClauseAnd("c.CustomerGroup=" + sCustomerGroupName.gs2Sql());
            }
            sClause = sClause + " AND exists(select 1 from tdCustomers c where " + sCustomerClause + ")";
            // Unless non-cost positions are requested, only activities with Calculation=-1 are
            // included.
            if (!bShowNonCostPositions)
                sClause = sClause.gsClauseAnd("ta.Calculation=-1");
            if (bSupportCaseClosed)
                sClause = sClause.gsClauseAnd("sc.CompletedDate IS NOT NULL");
            sClause = sClause.gsClauseAnd("sc.CaseState=" + lSupportCaseState, lSupportCaseState != 0);
            sClause = sClause.gsClauseAnd("ht.ResourceID=" + lResourceID, lResourceID != 0);
            return sClause;
        }
    }
}
