using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.Sys.Workflow
{
    /// <summary>
    /// Workflow events: each active rule of the event (tdWorkflowRules) runs its action, i.e. the handlers
    /// registered for publisher "Workflow" and the rule's ActionName, with the event data plus Entity,
    /// EntityID, RuleID, EntityRecordID and XmlRootParam (root node of the rule's ActionParams).
    /// </summary>
    public static class WorkflowEvents
    {
        /// <summary>Runs the rules of event lEventID; false when an action handler reported an error.</summary>
        public static bool gbRaiseWorkflowEvent(ClientInfo oClientInfo, int lEventID, DynamicObject oData)
        {
            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "RuleID,EntityID,ActionName,ActionParams", "tdWorkflowRules", "EventID=@EventID AND InActive=0", new QueryParams("EventID", lEventID));
            bool bOK = true;
            for (; !rs.EOF; rs.MoveNext())
            {
                XmlDocument oParams = new XmlDocument();
                oParams.loadXML(rs["ActionParams"].sValue);
                oData.set_Prop("Entity", oData.get_sProp("EntityName", ""));
                oData.set_Prop("EntityID", rs["EntityID"].lValue);
                oData.set_Prop("RuleID", rs["RuleID"].lValue);
                oData.set_Prop("EntityRecordID", oData.get_lProp("RecordID", 0));
                oData.set_Prop("XmlRootParam", oParams.documentElement);
                bOK &= SysEvents.gbRaiseAfterEventObject(oClientInfo, "Workflow", rs["ActionName"].sValue, lEventID.ToString(), oData);
            }
            return bOK;
        }

        public static bool gbRaiseWorkflowEvent(ClientInfo oClientInfo, int lEventID, ref DynamicObject oData) => gbRaiseWorkflowEvent(oClientInfo, lEventID, oData);
    }
}
