using dorrador.Sys.Data;

namespace dorrador.TalsaLor.CRM.Marketing
{
    /// <summary>
    /// Marketing target groups: the addresses (and contacts) assigned to a group in
    /// tdMarketingTargetAssignments, as SQL pieces for lists built on "FROM tdAddresses".
    /// </summary>
    public static class TargetsAssignments
    {
        /// <summary>
        /// Adds to sFrom the join of the group's assignments (ta) and to sClause the group filter.
        /// Groups with contact assignments also join tdContacts; bContactsOnly keeps just those rows,
        /// bActiveOnly drops inactive addresses. sSelect gets the assignment column for the select list.
        /// </summary>
        public static void gGetTargetClause(ClientInfo oClientInfo, string sTargetGroupID, ref string sClause, ref string sFrom, bool bContactsOnly, bool bActiveOnly, ref string sSelect)
        {
            int lGroupID = Sys.Tools.DataTypeFunctions.glCInt(sTargetGroupID);
            sFrom += " INNER JOIN tdMarketingTargetAssignments ta ON ta.AddressID=tdAddresses.AddressID ";
            if (DataMethods.gbDBExistsPQ(oClientInfo, "TargetGroupID", "tdMarketingTargetAssignments", "TargetGroupID=@Group AND ContactID<>0", new QueryParams().AddParamInt("Group", lGroupID)))
                sFrom += " LEFT OUTER JOIN tdContacts ON tdContacts.AddressID=tdAddresses.AddressID AND tdContacts.ContactID=ta.ContactID ";
            sClause = sClause.gsClauseAnd("ta.TargetGroupID=" + lGroupID.ToString());
            if (bContactsOnly) sClause = sClause.gsClauseAnd("ta.ContactID<>0");
            if (bActiveOnly) sClause = sClause.gsClauseAnd("ISNULL(tdAddresses.InActive,0)=0");
            sSelect = "ta.ContactID AS AssignedContactID ";
        }

        public static void gGetTargetClause(ClientInfo oClientInfo, string sTargetGroupID, ref string sClause, ref string sFrom, bool bContactsOnly)
        {
            string sSelect = "";
            gGetTargetClause(oClientInfo, sTargetGroupID, ref sClause, ref sFrom, bContactsOnly, false, ref sSelect);
        }

        /// <summary>Restricts a serial mail list to active recipients who accept newsletters (addresses, and contacts when joined).</summary>
        public static string gsGetSerialMailClause(ClientInfo oClientInfo, string sClause, string sFrom)
        {
            sClause = sClause.gsClauseAnd("ISNULL(tdAddresses.InActive,0)=0 AND ISNULL(tdAddresses.NoNewsletters,0)=0");
            if (sFrom.IndexOf(" tdContacts ", System.StringComparison.OrdinalIgnoreCase) >= 0)
                sClause = sClause.gsClauseAnd("(tdContacts.ContactID IS NULL OR (ISNULL(tdContacts.InActive,0)=0 AND ISNULL(tdContacts.NoNewsletters,0)=0))");
            return sClause;
        }
    }
}
