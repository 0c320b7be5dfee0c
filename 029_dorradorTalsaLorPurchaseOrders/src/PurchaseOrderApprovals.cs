/*
 * Runs the multi-level approval workflow for purchase orders. It picks the approval rule for an
 * order, finds the next approval level by comparing the order's net sum with each level's
 * OrderValue threshold, decides who may approve, and carries out the send, approve and deny
 * actions. The query methods and gbApproveOrder first raise a SysEvents before-event with a
 * DynamicObject; a handler that fills in the result property (ApprovalID, LevelID, HasPermission,
 * Users, NeedsApproval or Return) replaces the database logic. The order's ApprovalID and
 * ApprovalLevelID properties are the shared state: ApprovalLevelID holds the last level already
 * passed, and glGetNextLevelID derives the following level from it. Each action recomputes
 * ApprovalID, checks permission, updates the level, saves the order and writes an OrderStateLog
 * entry, and may also create a task and a mail for the next approver or the order's user.
 */
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Base.MailTools;
using static dorrador.Sys.Data.DataMethods;

namespace dorrador.TalsaLor.Purchase.Orders
{
    /// <summary>
    /// Static helpers only. All database reads go to the client data source, and all state lives in
    /// the PurchaseOrder's oMember properties and the approval tables (tdOrderApprovals,
    /// tdOrderApprovalTypes, tdOrderApprovalLevels with their user and group tables,
    /// tdOrderStateLog).
    /// </summary>
    public class PurchaseOrderApprovals
    {
        /// <summary>
        /// Parameter: Auftrag
        /// Ermittelt die Freigabebedingung für den gegebenen Auftrag und liefert das Freigabe-ID zurück
        /// </summary>
        public static int glGetApprovalID(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // A missing order has no rule; 0 is the value every caller treats as "no approval
            // rule".
            if (oOrder == null)
                return 0;

            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            // The GetApprovalIDOrder hook gets the order object. A non-empty ApprovalID written
            // back by a handler wins, even "0", because the test is on the string value and not on
            // the number.
            oParam.set_Prop("Order", oOrder);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetApprovalIDOrder", "", oParam);

            if (oParam.get_sProp("ApprovalID", "").bIsNotNullOrEmpty())
                return oParam.get_lProp("ApprovalID", 0);

            // Without a hook result, the rule is matched on order type, project, cost center, cost
            // objective and the manual order state. ManualOrderState is compared against the
            // OrderState column of the rule rows.
            return mlGetApprovalID(oClientInfo,
                oOrder.oMember.get_lProp("OrderType", 0),
                oOrder.oMember.get_lProp("ProjectID", 0),
                oOrder.oMember.get_lProp("CostCenter", 0),
                oOrder.oMember.get_lProp("CostObjective", 0),
                oOrder.oMember.get_lProp("ManualOrderState", 0));
        }

        /// <summary>
        /// ID eines Auftrags einlesen überladung
        /// </summary>
        public static int glGetApprovalID(ClientInfo oClientInfo, int lOrderID)
        {
            // This overload raises its own GetApprovalID hook with only the ID, before any load.
            // After a successful load, the object overload raises GetApprovalIDOrder as well, so a
            // handler may run on both events.
            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("OrderID", lOrderID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetApprovalID", "", oParam);

            if (oParam.get_sProp("ApprovalID", "").bIsNotNullOrEmpty())
                return oParam.get_lProp("ApprovalID", 0);

            PurchaseOrder oOrder = new PurchaseOrder();

            // If the order cannot be loaded, the result is 0 (no rule), the same as for an order
            // without a rule.
            if (!oOrder.gbLoad(oClientInfo, lOrderID, true))   
                return 0;

            return glGetApprovalID(oClientInfo, oOrder);
        }

        /// <summary>
        /// Ermittelt für den gegeben Auftrag die LevelID der nächsten offenen Freigabe (Während Freigabe)
        /// </summary>
        public static int glGetNextLevelID(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            decimal cMinOrderSum;

            // Objektmodell auslagern
            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetNextLevelID", "", oParam);

            if (oParam.get_sProp("LevelID", "").bIsNotNullOrEmpty())
                return oParam.get_lProp("LevelID", 0);

            // ApprovalLevelID is the level the order has already passed; 0 means no level is
            // approved yet.
            int lLevelID = oOrder.oMember.get_lProp("ApprovalLevelID", 0);
            // The net sum is OrderSumGross minus TaxSum, passed through gcCurrConvert with the
            // order's booking date, currency unit and rate. Thresholds are therefore compared
            // against a converted net value, not the gross amount.
            decimal cOrderSum = Currencies.gcCurrConvert(oClientInfo, oOrder.oMember.get_cProp("OrderSumGross", 0m) -
                oOrder.oMember.get_cProp("TaxSum", 0m), oOrder.oMember.get_dtProp("BookingDate", new DateTime()),
                oOrder.oMember.get_sProp("CurrUnit", ""), oOrder.oMember.get_dProp("CurrRate", 0.0), "", 0.0, true);

            // With no level passed, the lower bound is -1, so every active level of the rule
            // qualifies, including one with OrderValue 0. Otherwise the bound is the passed
            // level's OrderValue, so only higher thresholds remain.
            if (lLevelID == 0)
                cMinOrderSum = -1;
            else
                cMinOrderSum = gcGetDBValue(oClientInfo, "OrderValue", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), 0.0m, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Only the first returned row is used. Example with levels at 1000 and 5000 and a net
            // sum of 6000: with no level passed, the first row is 1000 and its LevelID is
            // returned. After that level is approved, the bound is 1000, the row is 5000, and that
            // level is returned. After 5000, no row is found and the result is 0.
            Recordset rsR = grsGetDBRecordset(oClientInfo, "LevelID,OrderValue", "tdOrderApprovalLevels", "ApprovalID=" + oOrder.oMember.get_lProp("ApprovalID", 0).ToString() + 
                " AND InActive=0 AND OrderValue>" + dorrador.Sys.Tools.DataTypeFunctions.Str(cMinOrderSum), "", "OrderValue", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Zero means no further approval is open, either because every level above the bound
            // is used up or because the rule has no active levels.
            if (rsR.EOF)
                return 0;

            // If the net sum is below the next threshold, no further level applies. With net 800
            // and a first level at 1000, the order needs no approval at all, and higher levels are
            // not examined.
            if (cOrderSum < rsR.get_Item("OrderValue").cValue)
                return 0;

            return rsR.get_Item("LevelID").lValue;
        }

        public static bool gbGetApprovalPermission(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // Checks the user logged into the current client session.
            return gbGetApprovalPermission(oClientInfo, oOrder, oClientInfo.oClientProperties.sCurrentUser);
        }

        /// <summary>
        /// gibt an, ob der genannten Auftrag vom gegebenen Benutzer freigegeben werden kann
        /// </summary>
        public static bool gbGetApprovalPermission(ClientInfo oClientInfo, PurchaseOrder oOrder, string sUser)
        {
            // The next level is computed before the hook runs, so a GetApprovalPermission handler
            // receives the LevelID the database logic would use.
            int lLevelID = glGetNextLevelID(oClientInfo, oOrder);
            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("LevelID", lLevelID);
            oParam.set_Prop("User", sUser);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetApprovalPermission", "", oParam);

            // HasPermission from a handler is parsed with gbCBool and replaces every check below,
            // including the ForbidOwnUser rule.
            if (oParam.get_sProp("HasPermission", "").bIsNotNullOrEmpty())
                return DataTypeFunctions.gbCBool(oParam.get_sProp("HasPermission", ""));
            
            int lApprovalID = oOrder.oMember.get_lProp("ApprovalID", 0);
            // ForbidOwnUser on the rule bars a user from approving their own step. What counts as
            // "own" depends on whether any level is already passed.
            if (gbGetDBValue(oClientInfo, "ForbidOwnUser", "tdOrderApprovals", "ApprovalID=" + lApprovalID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                // With no level passed, the order's recorded UserName stands for the person who
                // entered it. With a passed level, the person to compare is whoever logged that
                // level's approval.
                int lUserApprovalLevelID = oOrder.oMember.get_lProp("ApprovalLevelID", 0);
                if (lUserApprovalLevelID == 0)
                {
                    // Wird der Vorgang bereits freigegeben, muss er noch nicht gespeichert sein
                    // In diesem Fall ist der Benutzer identisch mit dem letztem Erfasser
                    if (sUser == oOrder.oMember.get_sProp("UserName", ""))
                        return false;
                }
                else
                {
                    // The newest tdOrderStateLog row (highest LogID) for this order with AreaID 1,
                    // ActionType 2 and the passed level gives the user of that step. If no row
                    // matches, the lookup uses LogID 0.
                    int lLogID = glGetDBValue(oClientInfo, "MAX(LogID)", "tdOrderStateLog",
                        "OrderID=" + oOrder.lOrderID.ToString() + " AND AreaID=1 AND ActionType=2 AND ApprovalLevelID=" + lUserApprovalLevelID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (sUser == gsGetDBValue(oClientInfo, "UserName", "tdOrderStateLog", "LogID=" + lLogID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        return false;
                }
            }
            // Access is granted in this order: the level's own UserName column, then membership in
            // one of the level's user groups, then an explicit entry in tdOrderApprovalLevelUsers.
            // The first hit returns true.
            if (sUser == gsGetDBValue(oClientInfo, "UserName", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return true;

            // The group list is placed directly inside an IN (...) clause, so it must already be
            // SQL-ready. An empty list skips the group query entirely.
            string sGroups = PermissionInfos.gsGetUserGroups(oClientInfo, sUser, false, true);

            if (!string.IsNullOrEmpty(sGroups))
            {
                if (gbDBExists(oClientInfo, "LevelID", "tdOrderApprovalLevelUserGroups", "LevelID=" + lLevelID.ToString() + " AND UserGroup IN (" + sGroups + ")",
                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    return true;
            }

            // The user name goes through gsStr2Sql before being put into the filter, unlike the
            // group list.
            return gbDBExists(oClientInfo, "LevelID", "tdOrderApprovalLevelUsers", "LevelID=" + lLevelID.ToString() + " AND UserName=" + DataTools.gsStr2Sql(sUser), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// gibt die Benutzer, die die Freigabe erteilen können, mit ; - getrennt zurück
        /// </summary>
        public static string gsGetApprovalUsers(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // As with the permission check, the level is computed first and passed to the
            // GetApprovalUsers hook. A non-empty Users string from a handler is returned as is.
            int lLevelID = glGetNextLevelID(oClientInfo, oOrder);
            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("LevelID", lLevelID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetApprovalUsers", "", oParam);

            if (oParam.get_sProp("Users", "").bIsNotNullOrEmpty())
                return oParam.get_sProp("Users", "");

            // The result starts with the level's own UserName, which may be empty. Names from the
            // user table and from each group follow, separated by semicolons.
            string sRes = gsGetDBValue(oClientInfo, "UserName", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string sUser;
            string sGroup;
            Recordset rsUsers;
            Recordset rsR = grsGetDBRecordset(oClientInfo, "UserName", "tdOrderApprovalLevelUsers", "LevelID=" + lLevelID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rsR.EOF)
            {
                sUser = rsR.get_Item("UserName").sValue;
                // A name is appended only when InStr reports 0, meaning it does not already occur
                // in the string built so far. This keeps a user listed both directly and through a
                // group from appearing twice.
                if (StringFunctions.InStr(-1, sRes, sUser, true) == 0)
                    sRes = sRes + ";" + sUser;

                rsR.MoveNext();
            }

            rsR = grsGetDBRecordset(oClientInfo, "UserGroup", "tdOrderApprovalLevelUserGroups", "LevelID=" + lLevelID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            while (!rsR.EOF)
            {
                sGroup = rsR.get_Item("UserGroup").sValue;
                // Group members are resolved recursively. Their UserInitials column supplies the
                // value compared with, and appended to, the list.
                rsUsers = dorrador.FrontendSystem.Permission.ToolFunctions.grsGetRecursiveGroupUsers(oClientInfo, sGroup);
                while (!rsUsers.EOF)
                {
                    sUser = rsUsers.get_Item("UserInitials").sValue;
                    if (StringFunctions.InStr(-1, sRes, sUser, true) == 0)
                        sRes = sRes + ";" + sUser;

                    rsUsers.MoveNext();
                }
                rsR.MoveNext();
            }

            return sRes;
        }

        public static bool gbNeedsApproval(ClientInfo oClientInfo, PurchaseOrder oOrder)
        {
            // Without a next level no hook is raised. The order simply needs no approval.
            int lLevelID = glGetNextLevelID(oClientInfo, oOrder);
            
            if (lLevelID == 0)
                return false;

            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("LevelID", lLevelID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "NeedsApproval", "", oParam);

            if (oParam.get_sProp("NeedsApproval", "").bIsNotNullOrEmpty())
                return DataTypeFunctions.gbCBool(oParam.get_sProp("NeedsApproval", ""));

            // Even when a level applies, its NeedsApproval flag decides. A level can exist without
            // requiring approval.
            return gbGetDBValue(oClientInfo, "NeedsApproval", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        /// <summary>
        /// Forwards the order to sUserName for approval. Permission is checked for sUserName, the
        /// recipient, not for the caller.
        /// </summary>
        public static bool gbSendOrder(ClientInfo oClientInfo, PurchaseOrder oOrder, string sComment, string sUserName)
        {
            // Falls freigabebedingung nicht belegt ist oder vom Datensatz abweicht muss diese neu ermittelt werden
            int lApprovalID = glGetApprovalID(oClientInfo, oOrder);

            // If the rule changed since the order was last saved, levels passed under the old rule
            // no longer count, so ApprovalLevelID is reset to 0 and the approval starts from the
            // first level of the new rule.
            if (oOrder.oMember.get_lProp("ApprovalID", 0) != lApprovalID)
            {
                oOrder.oMember.set_Prop("ApprovalID", lApprovalID);
                oOrder.oMember.set_Prop("ApprovalLevelID", 0);
            }

            if (!gbGetApprovalPermission(oClientInfo, oOrder, sUserName))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Dieser Benutzer ist zur Freigabe nicht berechtigt."), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            // The session-cache value Purchase/OrderStateLog/Approval is set to -1 just before the
            // save, as in the approve and deny actions. It has to precede glSavePurchaseOrder to
            // be in place while the save runs.
            oClientInfo.oSessionCache.gbSetValue("Purchase", "OrderStateLog", "Approval", -1);
            oOrder.oMember.set_Prop("ApprovalText", sComment);

            // A result of 0 means the save failed. The order's Message property carries the reason
            // and is reported as an error.
            if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, false) == 0)
            {
                // Fehlernachricht aus dem Objekt holen und anzeigen
                oClientInfo.oErrors.bAdd(0, oOrder.oMember.get_sProp("Message", ""), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            // Falls keine folge Freigabe stattfindet ( letzte Freigabe) dann fertig
            int lLevelID = glGetNextLevelID(oClientInfo, oOrder);

            // After saving, a next level of 0 means nothing is left to approve. The method then
            // returns true without a task, mail or log entry.
            if (lLevelID == 0)
                return true;

            // In the subject, $1 is replaced with the order type description and $2 with the
            // matchcode. The long text replaces $0 with the comment, or is the bare comment when
            // no long text is configured.
            String sContext = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderApproval_Text", null, 0, 0);
            sContext = StringFunctions.Replace(sContext, "$1", oOrder.oMember.get_sProp("OrderTypeDesc", ""), true);
            sContext = StringFunctions.Replace(sContext, "$2", oOrder.oMember.get_sProp("Matchcode", ""), true);
            string sLongContext = GeneralProperties.gsGetGeneralPropertyMemo(oClientInfo, "OrderApproval_TextLong", "");

            if (sLongContext.bIsNullOrEmpty()) 
                sLongContext = sComment;
            else 
                sLongContext = StringFunctions.Replace(sLongContext, "$0", sComment, true);

            // Objektmodell auslagern
            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("Subject", sContext);
            oParam.set_Prop("Body", sLongContext);
            // The GetSendTexts hook can rewrite Subject and Body. Both are read back
            // unconditionally, so a handler that clears them leaves the task and mail empty.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetSendTexts", "", oParam);
            sContext = oParam.get_sProp("Subject", "");
            sLongContext = oParam.get_sProp("Body", "");


            // Aufgabe erstellen
            Tasks.glCreateEntityTask(oClientInfo, sContext, sUserName, "PurchaseOrders", oOrder.oMember.get_lProp("OrderID", 0), sLongContext);            
            
            // Mail follows the SendMail flag of the next level. The sender is the
            // OrderApproval_EMailFrom property, or else the address gsGetUserEMail gives for an
            // empty user name. Mail is saved and sent only when both addresses are non-empty.
            if (gbGetDBValue(oClientInfo, "SendMail", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                string sSendMail;
                string sFrom = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderApproval_EMailFrom", null, 0, 0);

                sSendMail = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName, sUserName);
                if (sFrom.bIsNullOrEmpty())
                    sFrom = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName, "");

                if (sFrom.bIsNotNullOrEmpty() && sSendMail.bIsNotNullOrEmpty())
                {
                    SaveMailParams oParams = new SaveMailParams();
                    oParams.sTo = sSendMail;
                    oParams.sFrom = sFrom;
                    oParams.sSubject = sContext;
                    oParams.sContent = sLongContext;
                    oParams.lContentType = 1;
                    oParams.bSend = true;
                    dorrador.TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, oParams);
                }
            }

            // The log entry records the recipient in sUserName2 alongside the data bInit takes
            // from the order.
            OrderStateLog oLog = new OrderStateLog(oClientInfo);
            oLog.bInit(oOrder);
            oLog.sUserName2 = sUserName;
            oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionApprovalSend);
            return true;
        }

        /// <summary>
        /// Approves the next level for the current session user and advances ApprovalLevelID by one
        /// level per call.
        /// </summary>
        public static bool gbApproveOrder(ClientInfo oClientInfo, PurchaseOrder oOrder, string sComment)
        {
            // Falls Freigabebedingung nicht belegt ist oder vom Datensatz abweicht muss diese neu ermittelt werden
            int lApprovalID = glGetApprovalID(oClientInfo, oOrder);

            if (oOrder.oMember.get_lProp("ApprovalID", 0) != lApprovalID)
            {
                oOrder.oMember.set_Prop("ApprovalID", lApprovalID);
                oOrder.oMember.set_Prop("ApprovalLevelID", 0);
            }

            // Permission is checked against the next level. After a rule change the level was
            // reset to 0, so this is the first level of the new rule.
            if (!gbGetApprovalPermission(oClientInfo, oOrder))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Sie sind zur Freigabe nicht berechtigt."), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("ApprovalID", lApprovalID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "ApproveOrder", "", oParam);

            // A handler sets Return to true to skip the built-in logic, and Result then becomes
            // the outcome. If Return is false, Result is ignored.
            if (oParam.get_bProp("Return", false))
                return oParam.get_bProp("Result", false);

            // Nächste Stufe ermitteln
            int lLevelID = glGetNextLevelID(oClientInfo, oOrder);

            // With no open level there is nothing to approve. The method returns true without
            // saving or logging.
            if (lLevelID == 0)
                return true;

            // Storing the level just approved as ApprovalLevelID is what moves glGetNextLevelID to
            // the following threshold on the next call.
            oOrder.oMember.set_Prop("ApprovalLevelID", lLevelID);
            oClientInfo.oSessionCache.gbSetValue("Purchase", "OrderStateLog", "Approval", -1);
            oOrder.oMember.set_Prop("ApprovalText", sComment);

            if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, false) == 0)
            {
                // Fehlernachricht aus dem Objekt holen und anzeigen
                oClientInfo.oErrors.bAdd(0, oOrder.oMember.get_sProp("Message", ""), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            OrderStateLog oLog = new OrderStateLog(oClientInfo);
            oLog.bInit(oOrder);
            // The approval is logged only after a successful save, so a failed save leaves no OK
            // entry.
            oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionApprovalOK);

            // falls dies nicht die letzte Stufe war sind wir fertig
            if (glGetNextLevelID(oClientInfo, oOrder) != 0)
                return true;

            // Freigabe abgeschlossen, Benachrichtigung an den Auftragsbearbeiter

            String sContext = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderApproval_TextOK", null, 0, 0);
            // Placeholders work as in gbSendOrder: $1 is the order type description, $2 the
            // matchcode and $0 the comment. The TextOK properties are used here.
            sContext = StringFunctions.Replace(sContext, "$1", oOrder.oMember.get_sProp("OrderTypeDesc", ""), true);
            sContext = StringFunctions.Replace(sContext, "$2", oOrder.oMember.get_sProp("Matchcode", ""), true);
            string sLongContext = GeneralProperties.gsGetGeneralPropertyMemo(oClientInfo, "OrderApproval_TextOKLong", "");
            if (sLongContext.bIsNullOrEmpty()) 
                sLongContext = sComment;
            else 
                sLongContext = StringFunctions.Replace(sLongContext, "$0", sComment, true);

            // Objektmodell auslagern
            oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("Subject", sContext);
            oParam.set_Prop("Body", sLongContext);
            // GetOKTexts may rewrite Subject and Body before the task goes to the order's
            // UserName, the person who entered it.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetOKTexts", "", oParam);
            sContext = oParam.get_sProp("Subject", "");
            sLongContext = oParam.get_sProp("Body", "");


            // Aufgabe erstellen
            Tasks.glCreateEntityTask(oClientInfo, sContext,  oOrder.oMember.get_sProp("UserName", ""), "PurchaseOrders", oOrder.oMember.get_lProp("OrderID", 0), sLongContext);

            // zustellen? 
            
            if (gbGetDBValue(oClientInfo, "SendMail", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                string sSendMail;
                string sFrom = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderApproval_EMailFrom", null, 0, 0);

                // The SendMail flag is read from the final level just approved, and the mail goes
                // to the order's user.
                sSendMail = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName, oOrder.oMember.get_sProp("UserName", ""));

                if (sFrom.bIsNullOrEmpty())
                    sFrom = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName, "");

                if (sFrom.bIsNotNullOrEmpty() && sSendMail.bIsNotNullOrEmpty())
                {
                    SaveMailParams oParams = new SaveMailParams();
                    oParams.sTo = sSendMail;
                    oParams.sFrom = sFrom;
                    oParams.sSubject = sContext;
                    oParams.sContent = sLongContext;
                    oParams.lContentType = 1;
                    oParams.bSend = true;
                    dorrador.TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, oParams);
                }
            }
            return true;
        }

        /// <summary>
        /// Rejects the open level for the current session user and sends the approval back to the
        /// start.
        /// </summary>
        public static bool gbDenyOrder(ClientInfo oClientInfo, PurchaseOrder oOrder, string sComment)
        {
            // Falls Freigabebedingung nicht belegt ist oder vom Datensatz abweicht muss diese neu ermittelt werden
            int lApprovalID = glGetApprovalID(oClientInfo, oOrder);

            // Unlike send and approve, only ApprovalID is updated here. ApprovalLevelID is reset
            // further down once a level is known to be open.
            if (oOrder.oMember.get_lProp("ApprovalID", 0) != lApprovalID)
                oOrder.oMember.set_Prop("ApprovalID", lApprovalID);

            if (!gbGetApprovalPermission(oClientInfo, oOrder))
            {
                oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Sie sind zur Freigabe nicht berechtigt."), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            // Nächste Stufe ermitteln
            int lLevelID = glGetNextLevelID(oClientInfo, oOrder);

            // If no level is open, the deny succeeds without saving, logging or notifying.
            if (lLevelID == 0)
                return true;

            // Resetting to 0 discards every approval already given, so the next glGetNextLevelID
            // call starts again at the lowest threshold. lLevelID still holds the denied level for
            // the mail flag and the log.
            oOrder.oMember.set_Prop("ApprovalLevelID", 0);
            oClientInfo.oSessionCache.gbSetValue("Purchase", "OrderStateLog", "Approval", -1);
            oOrder.oMember.set_Prop("ApprovalText", sComment);

            if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oOrder, false) == 0)
            {
                // Fehlernachricht aus dem Objekt holen und anzeigen
                oClientInfo.oErrors.bAdd(0, oOrder.oMember.get_sProp("Message", ""), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
                return false;
            }

            // Falls bei einer höheren Stufe abgelehnt wird, muss zur ersten Stufe zurückgesetzt werden, bereits erfolgte Freigaben verfallen
            // Falls die Stufe am höchsten ist, ist keine Folgestufe vorhanden, der Vorgang wird ebenfalls auf die erste Stufe gesetzt

            // Benachrichtigung an den Auftragsbearbeiter

            String sContext = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderApproval_TextDeny", null, 0, 0);
            sContext = StringFunctions.Replace(sContext, "$1", oOrder.oMember.get_sProp("OrderTypeDesc", ""), true);
            sContext = StringFunctions.Replace(sContext, "$2", oOrder.oMember.get_sProp("Matchcode", ""), true);
            string sLongContext = GeneralProperties.gsGetGeneralPropertyMemo(oClientInfo, "OrderApproval_TextDenyLong", "");

            if (sLongContext.bIsNullOrEmpty()) 
                sLongContext = sComment;
            else 
                sLongContext = StringFunctions.Replace(sLongContext, "$0", sComment, true);

            // Objektmodell auslagern
            DynamicObject oParam = new dorrador.Sys.Tools.DynamicObject();

            oParam.set_Prop("Order", oOrder);
            oParam.set_Prop("Subject", sContext);
            oParam.set_Prop("Body", sLongContext);
            // GetDenyTexts may rewrite Subject and Body before the order's user gets the task.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderApprovals", "GetDenyTexts", "", oParam);
            sContext = oParam.get_sProp("Subject", "");
            sLongContext = oParam.get_sProp("Body", "");

            // Aufgabe erstellen
            Tasks.glCreateEntityTask(oClientInfo, sContext, oOrder.oMember.get_sProp("UserName", ""), "PurchaseOrders", oOrder.oMember.get_lProp("OrderID", 0), sLongContext);

            // The SendMail flag of the denied level decides whether the order's user is also
            // mailed.
            if (gbGetDBValue(oClientInfo, "SendMail", "tdOrderApprovalLevels", "LevelID=" + lLevelID.ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                string sSendMail;
                string sFrom = GeneralProperties.gsGetGeneralProperty(oClientInfo, "OrderApproval_EMailFrom", null, 0, 0);

                sSendMail = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName, oOrder.oMember.get_sProp("UserName", ""));
                
                if (sFrom.bIsNullOrEmpty())
                    sFrom = User.gsGetUserEMail(oClientInfo, oClientInfo.sAppName, "");

                if (sFrom.bIsNotNullOrEmpty() && sSendMail.bIsNotNullOrEmpty())
                {
                    SaveMailParams oParams = new SaveMailParams();
                    oParams.sTo = sSendMail;
                    oParams.sFrom = sFrom;
                    oParams.sSubject = sContext;
                    oParams.sContent = sLongContext;
                    oParams.lContentType = 1;
                    oParams.bSend = true;
                    dorrador.TalsaLor.Base.MailTools.MailTools.gbSaveMail(oClientInfo, oParams);
                }
            }

            OrderStateLog oLog = new OrderStateLog(oClientInfo);
            oLog.bInit(oOrder);
            // The denied level is written explicitly into the log entry, because the order itself
            // now carries ApprovalLevelID 0.
            oLog.lApprovalLevelID = lLevelID;
            oLog.bWrite(PublicEnums.wfEnumOrderStateLogTypes.wfLogTypeActionApprovalDeny);
            return true;
        }

        /// <summary>
        /// Ermittelt die evtl vorhandene Falgabebedingung zu den angegeben Parametern
        /// </summary>
        private static int mlGetApprovalID(ClientInfo oClientInfo, int lOrderType, int lProjectID, int lCostCenter, int lCostObjective, int lOrderState)
        {
            string sTable;
            string sFilter;

            // Type rows are joined to their rule so that the rule's InActive flag and the type's
            // AreaID and OrderTypeID filter together.
            sTable = "tdOrderApprovalTypes INNER JOIN tdOrderApprovals ON tdOrderApprovalTypes.ApprovalID=tdOrderApprovals.ApprovalID";
            sFilter = "AreaID=1 AND InActive=0 AND OrderTypeID=" + lOrderType.ToString();

            // falls keinerlei Freigabebedingungen vorhanden sind sind wir fertig
            if (!gbDBExists(oClientInfo, "TypeID", sTable, sFilter, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                return 0;

            Recordset rsR = grsGetDBRecordset(oClientInfo, "tdOrderApprovalTypes.*", sTable, sFilter, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Rows are tested in the order the recordset returns them, and the first row whose
            // criteria all match supplies the ApprovalID. In each of the four columns, a value of
            // 0 or less acts as a wildcard, while a positive value must equal the order's value.
            while (!rsR.EOF)
            {
                int lValue = rsR.get_Item("ProjectID").lValue;

                // Example: a row with ProjectID 0 and CostCenterID 12 accepts any project, but
                // only cost center 12. An order in cost center 7 skips to the next row.
                if (lValue > 0 && lValue != lProjectID)
                {
                    rsR.MoveNext();

                    continue;
                }

                lValue = rsR.get_Item("CostCenterID").lValue;

                if (lValue > 0 && lValue != lCostCenter)
                {
                    rsR.MoveNext();

                    continue;
                }

                lValue = rsR.get_Item("CostObjectiveID").lValue;

                if (lValue > 0 && lValue != lCostObjective)
                {
                    rsR.MoveNext();

                    continue;
                }

                lValue = rsR.get_Item("OrderState").lValue;

                if (lValue > 0 && lValue != lOrderState)
                {
                    rsR.MoveNext();

                    continue;
                }

                // All four criteria passed, so this row's rule applies.
                return rsR.get_Item("ApprovalID").lValue;
            }

            // No type row matched every criterion, so the order gets no approval rule.
            return 0;
        }
    }
}
