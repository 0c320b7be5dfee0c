using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>
    /// A booking of a session (tdBookingSessionPos) with its splits (tdBookingSessionPosSplit), open items
    /// (tdBookingSessionPosOpenItems) and cost assignments (tdBookingSessionPosCostAcc). Amounts are gross,
    /// the …Internal amounts in the internal currency. Account type 1 with account 0 means "split".
    /// </summary>
    public class SessionPos
    {
        public static class Properties
        {
            public const string PosID = "PosID", SessionID = "SessionID", DivisionNr = "DivisionNr", UserName = "UserName", BookingJournalID = "BookingJournalID";
            public const string DebitAccount = "DebitAccount", DebitAccountType = "DebitAccountType", CreditAccount = "CreditAccount", CreditAccountType = "CreditAccountType";
            public const string BookingAmount = "BookingAmount", BookingSplitNet = "BookingSplitNet", TaxKey = "TaxKey", TaxAmount = "TaxAmount", OpenItemType = "OpenItemType";
            public const string DocumentDate = "DocumentDate", DocumentNumber = "DocumentNumber", DocumentNumber2 = "DocumentNumber2", BookingText = "BookingText";
            public const string BookingDate = "BookingDate", BookingPeriod = "BookingPeriod", CurrUnit = "CurrUnit", CurrRate = "CurrRate";
        }

        public const string sPosID = "PosID", sJournalID = "JournalID", sDivisionNr = "DivisionNr", sSessionPosFlags = "SessionPosFlags", sBalanceCarry = "BalanceCarry";
        public const string sDebitAccount = "DebitAccount", sDebitAccountType = "DebitAccountType", sCreditAccount = "CreditAccount", sCreditAccountType = "CreditAccountType";
        public const string sBookingAmount = "BookingAmount", sBookingAmountInternal = "BookingAmountInternal", sBookingSplitNet = "BookingSplitNet", sBookingDate = "BookingDate";
        public const string sBookingPeriod = "BookingPeriod", sBookingText = "BookingText", sBookingMemo = "BookingMemo", sDocumentDate = "DocumentDate", sDocumentNumber = "DocumentNumber";
        public const string sDocumentNumber2 = "DocumentNumber2", sEUTriangularTrade = "EUTriangularTrade", sCurrUnit = "CurrUnit", sCurrRate = "CurrRate";
        public const string sTaxKey = "TaxKey", sTaxType = "TaxType", sTaxDirection = "TaxDirection", sTaxAmount = "TaxAmount", sTaxAmountInternal = "TaxAmountInternal";

        const string msTable = "tdBookingSessionPos", msSplits = "tdBookingSessionPosSplit", msOpenItems = "tdBookingSessionPosOpenItems", msCostAccs = "tdBookingSessionPosCostAcc";
        const int mlImpersonal = (int)wfEnumAccountTypes.wfEnumAccountTypeImpersonal, mlDebitor = (int)wfEnumAccountTypes.wfEnumAccountTypeDebitor, mlCreditor = (int)wfEnumAccountTypes.wfEnumAccountTypeCreditor;

        public DynamicObject oMember { get; } = new DynamicObject();
        public SessionPosItems<SessionPosSplit> oSplits { get; } = new SessionPosItems<SessionPosSplit>();
        public SessionPosOpenItems oOpenItems { get; } = new SessionPosOpenItems();
        public SessionPosAccOpenItems oAccOpenItems { get; } = new SessionPosAccOpenItems();
        public SessionPosItems<SessionPosCostAcc> oCostAccs { get; } = new SessionPosItems<SessionPosCostAcc>();

        /// <summary>The credit side is spread over the splits (impersonal account 0).</summary>
        public bool bCreditSplit => oMember.get_lProp("CreditAccountType", 0) == mlImpersonal && oMember.get_lProp("CreditAccount", 0) == 0;
        /// <summary>The debit side is spread over the splits (impersonal account 0).</summary>
        public bool bDebitSplit => oMember.get_lProp("DebitAccountType", 0) == mlImpersonal && oMember.get_lProp("DebitAccount", 0) == 0;

        /// <summary>Starts a new, empty position (state new, rate 1) without splits, open items or cost assignments.</summary>
        public bool bInit()
        {
            oMember.gbClear();
            oSplits.mcol.Clear(); oOpenItems.mcol.Clear(); oAccOpenItems.mcol.Clear(); oCostAccs.mcol.Clear();
            oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateNew);
            oMember.set_Prop("CurrRate", 1m);
            return true;
        }

        /// <summary>Loads the position; with bLoadItems also its splits, open items and cost assignments.</summary>
        public bool bLoad(ClientInfo oClientInfo, int lPosID, bool bLoadItems = true)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", msTable, "PosID=" + lPosID);
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsposition existiert nicht.") + " " + lPosID);
                return false;
            }
            oMember.gbClear();
            oMember.gbInit(rs);
            oSplits.mcol.Clear(); oOpenItems.mcol.Clear(); oAccOpenItems.mcol.Clear(); oCostAccs.mcol.Clear();
            if (!bLoadItems) return true;
            for (rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", msSplits, "SessionPosID=" + lPosID, "", "SplitPosID"); !rs.EOF; rs.MoveNext())
            { var o = new SessionPosSplit(); o.oMember.gbInit(rs); oSplits.bAdd(o); }
            for (rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", msOpenItems, "SessionPosID=" + lPosID, "", "OpenItemPosID"); !rs.EOF; rs.MoveNext())
            { var o = new SessionPosOpenItem(); o.oMember.gbInit(rs); (o.oMember.get_bProp("IsAccOpenItem") ? oAccOpenItems : oOpenItems).bAdd(o); }
            for (rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", msCostAccs, "SessionPosID=" + lPosID, "", "PosID"); !rs.EOF; rs.MoveNext())
            { var o = new SessionPosCostAcc(); o.oMember.gbInit(rs); oCostAccs.bAdd(o); }
            return true;
        }

        /// <summary>
        /// Rebuilds the derived values (a booked position refuses): tax sums of the splits, missing internal amounts (at the position's
        /// own ratio, 1:1 without one), and the tax type and side (tax on the impersonal side; sales tax
        /// when that is the credit side).
        /// </summary>
        public bool bRecalc(ClientInfo oClientInfo)
        {
            if (oMember.get_lProp("PosState", 0) == (int)wfEnumPosStates.wfEnumPosStateProcessed)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsposition ist bereits gebucht."));
                return false;
            }
            decimal cAmount = oMember.get_cProp("BookingAmount", 0);
            if (!oMember.bPropExists("BookingAmountInternal") || (oMember.get_cProp("BookingAmountInternal", 0) == 0 && cAmount != 0)) oMember.set_Prop("BookingAmountInternal", cAmount);
            decimal cRatio = cAmount == 0 ? 1 : oMember.get_cProp("BookingAmountInternal", 0) / cAmount;
            if (oSplits.lCount() > 0)
            {
                decimal cTax = 0, cTaxInt = 0;
                foreach (SessionPosSplit o in oSplits)
                {
                    mInternal(o.oMember, "BookingAmount", cRatio);
                    mInternal(o.oMember, "TaxAmount", cRatio);
                    cTax += o.oMember.get_cProp("TaxAmount", 0); cTaxInt += o.oMember.get_cProp("TaxAmountInternal", 0);
                }
                oMember.set_Prop("TaxAmount", cTax); oMember.set_Prop("TaxAmountInternal", cTaxInt);
            }
            else mInternal(oMember, "TaxAmount", cRatio);
            foreach (SessionPosOpenItem o in oOpenItems) { mInternal(o.oMember, "InvoicedAmount", cRatio); mInternal(o.oMember, "PayedAmount", cRatio); mInternal(o.oMember, "CashDiscount", cRatio); }
            foreach (SessionPosCostAcc o in oCostAccs) { mInternal(o.oMember, "DebitAmount", cRatio); mInternal(o.oMember, "CreditAmount", cRatio); }
            mSetTaxType(oMember.get_lProp("TaxType", 0) == 0);
            return true;
        }

        /// <summary>Tax side and (with bType) tax type: the tax sits on the impersonal side; sales tax when that is the credit side.</summary>
        void mSetTaxType(bool bType)
        {
            bool bTax = oMember.get_lProp("TaxKey", 0) != 0 || oMember.get_cProp("TaxAmount", 0) != 0;
            bool bCreditTax = oMember.get_lProp("CreditAccountType", 0) == mlImpersonal && oMember.get_lProp("DebitAccountType", 0) != mlImpersonal;
            oMember.set_Prop("TaxDirection", (int)(!bTax ? wfEnumTaxDirections.wfEnumTaxTypeDirectionNone : bCreditTax ? wfEnumTaxDirections.wfEnumTaxTypeDirectionCredit : wfEnumTaxDirections.wfEnumTaxTypeDirectionDebit));
            if (bType) oMember.set_Prop("TaxType", (int)(!bTax ? wfEnumTaxTypes.wfEnumTaxTypeNone : bCreditTax ? wfEnumTaxTypes.wfEnumTaxTypeSales : wfEnumTaxTypes.wfEnumTaxTypePurchase));
        }

        static void mInternal(DynamicObject o, string sField, decimal cRatio)
        {
            if (!o.bPropExists(sField + "Internal") || (o.get_cProp(sField + "Internal", 0) == 0 && o.get_cProp(sField, 0) != 0))
                o.set_Prop(sField + "Internal", Math.Round(o.get_cProp(sField, 0) * cRatio, 2));
        }

        /// <summary>
        /// Whether the position can be booked: in an existing, open period, with an amount,
        /// both accounts (or splits for a split side), and splits that add up to the amount.
        /// </summary>
        public bool bValidate(ClientInfo oClientInfo) => mbValidate(oClientInfo, true, true);

        bool mbValidate(ClientInfo oClientInfo, bool bValidateAmount, bool bValidateBookingPeriod)
        {
            string sErr = "";
            int lPeriod = oMember.get_lProp("BookingPeriod", 0);
            if (bValidateBookingPeriod && !Period.gbPeriodExists(oClientInfo, lPeriod)) sErr = "Die Buchungsperiode existiert nicht.";
            else if (bValidateBookingPeriod && Period.gbPeriodClosed(oClientInfo, lPeriod)) sErr = "Die Buchungsperiode ist abgeschlossen.";
            else if (bValidateAmount && oMember.get_cProp("BookingAmount", 0) == 0) sErr = "Kein Buchungsbetrag angegeben.";
            else if ((oMember.get_lProp("DebitAccount", 0) == 0 && !bDebitSplit) || (oMember.get_lProp("CreditAccount", 0) == 0 && !bCreditSplit)) sErr = "Soll- und Habenkonto müssen angegeben werden.";
            else if ((bDebitSplit || bCreditSplit) && (bDebitSplit == bCreditSplit || oSplits.lCount() == 0)) sErr = "Die Aufteilung der Buchung ist ungültig.";
            else if (bValidateAmount && oSplits.lCount() > 0)
            {
                decimal cSum = 0;
                foreach (SessionPosSplit o in oSplits) cSum += o.oMember.get_cProp("BookingAmount", 0) + (oMember.get_bProp("BookingSplitNet") ? o.oMember.get_cProp("TaxAmount", 0) : 0);
                if (cSum != oMember.get_cProp("BookingAmount", 0)) sErr = "Die Summe der Aufteilung entspricht nicht dem Buchungsbetrag.";
            }
            if (sErr.Length == 0) return true;
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, sErr));
            return false;
        }

        /// <summary>Writes PosState and PosStateText of the position.</summary>
        public bool bUpdatePosState(ClientInfo oClientInfo) =>
            DataMethods2.glDBUpdatePQ(oClientInfo, msTable, "PosState=@State, PosStateText=@Text", "PosID=@ID",
                new QueryParams().AddParamInt("State", oMember.get_lProp("PosState", 0)).AddParamString("Text", oMember.get_sProp("PosStateText", "")).AddParamInt("ID", oMember.get_lProp("PosID", 0))) == 1;

        /// <summary>Replaces $Name$ in BookingText by the position's property Name (dates as dates); unknown names stay.</summary>
        public bool bReplaceBookingTextPlaceholders(ClientInfo oClientInfo)
        {
            string sText = oMember.get_sProp("BookingText", ""), sOut = "";
            int lStart = 1;
            string sName;
            while ((sName = PlaceHolders.gsGetFirstPlaceholder(sText, lStart)).Length > 0)
            {
                int lPos = StringFunctions.InStr(lStart, sText, "$" + sName + "$");
                object v = oMember.get_vntProp(sName);
                sOut += sText.Substring(lStart - 1, lPos - lStart) + (v == null ? "$" + sName + "$" : v is DateTime dt ? dt.ToShortDateString() : Convert.ToString(v));
                lStart = lPos + sName.Length + 2;
            }
            oMember.set_Prop("BookingText", StringFunctions.Left(sOut + sText.Substring(Math.Min(lStart - 1, sText.Length)), 255));
            return true;
        }

        /// <summary>
        /// Saves the position with its items (new ones get their IDs; the items are written anew). Without
        /// bValidateAmount a zero amount or unbalanced split is accepted; without bValidateBookingPeriod a closed period.
        /// A position that fails the checks is saved all the same, marked with PosState error and the reason (false).
        /// </summary>
        public bool bSave(ClientInfo oClientInfo, bool bValidateAmount = true, bool bValidateBookingPeriod = true)
        {
            if (!bRecalc(oClientInfo)) return false;
            int lErrors = oClientInfo.oErrors.lCount();
            bool bValid = mbValidate(oClientInfo, bValidateAmount, bValidateBookingPeriod);
            oMember.set_Prop("PosState", (int)(bValid ? wfEnumPosStates.wfEnumPosStateNew : wfEnumPosStates.wfEnumPosStateError));
            oMember.set_Prop("PosStateText", bValid ? "" : oClientInfo.oErrors.oItem(lErrors).sText);
            foreach (DynamicObjectProperty p in oMember) if (p.vntValue is Enum e) oMember.set_Prop(p.sName, Convert.ToInt32(e));
            if (!oMember.bPropExists("UserName")) oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            int lPosID = oMember.get_lProp("PosID", 0);
            bool bOwnTrans = !oClientInfo.oDataConn.gbInTrans();
            if (bOwnTrans) oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
            bool bOk;
            int lNewID = 0;
            if (lPosID == 0)
            {
                lPosID = lNewID = RecordID.glGetNextRecordID(oClientInfo, msTable);
                oMember.set_Prop("PosID", lPosID);
                bOk = lPosID > 0 && DynamicObjectTools.gbInsertTable(oClientInfo, oMember, msTable, "");
            }
            else bOk = DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, msTable, "PosID=" + lPosID, "PosID");
            if (bOk)
            {
                foreach (string s in new[] { msSplits, msOpenItems, msCostAccs }) DataMethods2.glDBDelete(oClientInfo, s, "SessionPosID=" + lPosID);
                foreach (SessionPosSplit o in oSplits) bOk = bOk && mbInsertItem(oClientInfo, o.oMember, msSplits, "SplitPosID", lPosID);
                foreach (SessionPosOpenItem o in oOpenItems) bOk = bOk && mbInsertItem(oClientInfo, o.oMember, msOpenItems, "OpenItemPosID", lPosID);
                foreach (SessionPosOpenItem o in oAccOpenItems) { o.oMember.set_Prop("IsAccOpenItem", -1); bOk = bOk && mbInsertItem(oClientInfo, o.oMember, msOpenItems, "OpenItemPosID", lPosID); }
                foreach (SessionPosCostAcc o in oCostAccs) bOk = bOk && mbInsertItem(oClientInfo, o.oMember, msCostAccs, "PosID", lPosID);
            }
            if (bOwnTrans) { if (bOk) oClientInfo.oDataConn.gbCommitTrans(oClientInfo); else oClientInfo.oDataConn.gbRollbackTrans(oClientInfo); }
            if (!bOk && lNewID != 0) oMember.set_Prop("PosID", 0);
            if (!bOk) oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Buchungsposition."));
            return bOk && bValid;
        }

        static bool mbInsertItem(ClientInfo oClientInfo, DynamicObject o, string sTable, string sKey, int lPosID)
        {
            foreach (DynamicObjectProperty p in o) if (p.vntValue is Enum e) o.set_Prop(p.sName, Convert.ToInt32(e));
            o.set_Prop("SessionPosID", lPosID);
            o.set_Prop(sKey, RecordID.glGetNextRecordID(oClientInfo, sTable));
            return DynamicObjectTools.gbInsertTable(oClientInfo, o, sTable, "");
        }

        /// <summary>Deletes the position and its items; a booked one is refused (undo it first), as is one of another source than lSource (-1: any).</summary>
        public static bool bDelete(ClientInfo oClientInfo, int lPosID, int lSource = -1)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "PosState, SessionPosSource", msTable, "PosID=" + lPosID);
            if (rs.EOF) return true;
            string sErr = rs["PosState"].lValue == (int)wfEnumPosStates.wfEnumPosStateProcessed ? "Die Buchungsposition ist bereits gebucht."
                : lSource >= 0 && rs["SessionPosSource"].lValue != lSource ? "Die Buchungsposition stammt aus einer anderen Quelle." : "";
            if (sErr.Length > 0) { oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, sErr)); return false; }
            foreach (string s in new[] { msSplits, msOpenItems, msCostAccs }) DataMethods2.glDBDelete(oClientInfo, s, "SessionPosID=" + lPosID);
            return DataMethods2.glDBDelete(oClientInfo, msTable, "PosID=" + lPosID) == 1;
        }

        /// <summary>Cancels the booking of the position (made by source lSource): journal lines and open items go, it is new again.</summary>
        public bool bUndoProcess(ClientInfo oClientInfo, int lSource) => BookingMain.mbUndoBookSessionPos(oClientInfo, this, lSource);

        /// <summary>A new position of session lSessionID: its division, period, booking date and the user.</summary>
        public bool bInitSessionValues(ClientInfo oClientInfo, int lSessionID)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "DivisionNr, BookingPeriod, BookingDate", "tdBookingSessions", "SessionID=" + lSessionID);
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungssitzung existiert nicht."));
                return false;
            }
            DateTime dtDate = DataTypeFunctions.gbDate(rs["BookingDate"].dtValue) ? rs["BookingDate"].dtValue : oClientInfo.oClientProperties.dtBookingDate;
            oMember.set_Prop("SessionID", lSessionID);
            oMember.set_Prop("DivisionNr", rs["DivisionNr"].lValue);
            oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("BookingDate", dtDate);
            oMember.set_Prop("DocumentDate", dtDate);
            oMember.set_Prop("BookingPeriod", rs["BookingPeriod"].lValue != 0 ? rs["BookingPeriod"].lValue : Period.glDate2Period(oClientInfo, dtDate));
            oMember.set_Prop("PosState", (int)wfEnumPosStates.wfEnumPosStateNew);
            oMember.set_Prop("CurrRate", 1m);
            return true;
        }

        /// <summary>Takes accounts, types, tax key, open item type and text of booking template lTemplateID (text only when none is set), and the tax type they give.</summary>
        public bool bInitTemplateValues(ClientInfo oClientInfo, int lTemplateID)
        {
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdBookingTemplates", "TemplateID=" + lTemplateID);
            if (rs.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsschablone existiert nicht."));
                return false;
            }
            foreach (string s in new[] { "DebitAccountType", "CreditAccountType", "OpenItemType" }) oMember.set_Prop(s, rs[s].lValue);
            foreach (string s in new[] { "DebitAccount", "CreditAccount", "TaxKey" }) if (rs[s].lValue != 0) oMember.set_Prop(s, rs[s].lValue);
            if (oMember.get_sProp("BookingText", "").Length == 0) oMember.set_Prop("BookingText", rs["BookingText"].sValue);
            oMember.set_Prop("BookingTemplateID", lTemplateID);
            mSetTaxType(true);
            return true;
        }

        public bool bInitTemplateValuesFromAccounts(ClientInfo oClientInfo)
        {
            string sErr = "";
            if (bInitTemplateValuesFromAccounts(oClientInfo, ref sErr)) return true;
            oClientInfo.oErrors.bAdd(sErr);
            return false;
        }

        /// <summary>
        /// The account types from the accounts (impersonal account, customer or supplier) and the open item type
        /// they give: customer debit = invoice, customer credit = payment, supplier credit = incoming invoice,
        /// supplier debit = payment out; and the tax type. sErr names an account that is not found.
        /// </summary>
        public bool bInitTemplateValuesFromAccounts(ClientInfo oClientInfo, ref string sErr)
        {
            foreach (string sSide in new[] { "Debit", "Credit" })
            {
                int lAccount = oMember.get_lProp(sSide + "Account", 0), lType = oMember.get_lProp(sSide + "AccountType", 0);
                if (lType == 0 && lAccount != 0)
                    lType = DataMethods.gbDBExists(oClientInfo, "AccountID", "tdImpersonalAccounts", "AccountID=" + lAccount) ? mlImpersonal
                        : DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "CustomerID=" + lAccount) ? mlDebitor
                        : DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdSuppliers", "SupplierID=" + lAccount) ? mlCreditor : 0;
                if (lType == 0 && lAccount != 0)
                {
                    sErr = Dictionary.gsTranslate(oClientInfo, "Das Konto existiert nicht.") + " " + lAccount;
                    return false;
                }
                oMember.set_Prop(sSide + "AccountType", lType);
            }
            int lDebit = oMember.get_lProp("DebitAccountType", 0), lCredit = oMember.get_lProp("CreditAccountType", 0);
            wfEnumOpenItemTypes n = lDebit == mlDebitor ? wfEnumOpenItemTypes.wfEnumOpenItemTypeCreation : lCredit == mlCreditor ? wfEnumOpenItemTypes.wfEnumOpenItemTypeCreationNeg
                : lCredit == mlDebitor ? wfEnumOpenItemTypes.wfEnumOpenItemTypePayment : lDebit == mlCreditor ? wfEnumOpenItemTypes.wfEnumOpenItemTypePaymentNeg : wfEnumOpenItemTypes.wfEnumOpenItemTypeNone;
            oMember.set_Prop("OpenItemType", (int)n);
            mSetTaxType(true);
            return true;
        }

        /// <summary>The tax key of the impersonal side's account (debit first).</summary>
        public bool bInitTaxKey(ClientInfo oClientInfo)
        {
            int lAccount = oMember.get_lProp("DebitAccountType", 0) == mlImpersonal && oMember.get_lProp("DebitAccount", 0) != 0 ? oMember.get_lProp("DebitAccount", 0) : oMember.get_lProp("CreditAccount", 0);
            oMember.set_Prop("TaxKey", glGetAccountTaxKey(oClientInfo, lAccount));
            return true;
        }

        internal static int glGetAccountTaxKey(ClientInfo oClientInfo, int lAccountID) =>
            DataMethods.glGetDBValue(oClientInfo, "TaxKey", "tdImpersonalAccounts", "AccountID=" + lAccountID, 0);

        /// <summary>Assigns the net amount to a cost centre/objective/project (none given: nothing to add).</summary>
        public bool bAddCostAcc(ClientInfo oClientInfo, int lCostCenter, int lCostObjective, int lProjectID)
        {
            if (lCostCenter == 0 && lCostObjective == 0 && lProjectID == 0) return true;
            var o = new SessionPosCostAcc();
            o.bInitCreation(oClientInfo, this);
            o.oMember.set_Prop("CostCenter", lCostCenter);
            o.oMember.set_Prop("CostObjective", lCostObjective);
            o.oMember.set_Prop("ProjectID", lProjectID);
            return oCostAccs.bAdd(o);
        }

        /// <summary>The cost assignment of the impersonal account of an unsplit position, when it has one and none is set.</summary>
        public bool bAddDefaultCostAcc(ClientInfo oClientInfo)
        {
            if (oCostAccs.lCount() > 0 || oSplits.lCount() > 0) return true;
            int lAccount = oMember.get_lProp("DebitAccountType", 0) == mlImpersonal ? oMember.get_lProp("DebitAccount", 0) : oMember.get_lProp("CreditAccountType", 0) == mlImpersonal ? oMember.get_lProp("CreditAccount", 0) : 0;
            int lCostCenter = 0, lCostObjective = 0;
            if (lAccount == 0 || !BasicFunctions.gbGetAccountCost(oClientInfo, lAccount, ref lCostCenter, ref lCostObjective)) return true;
            return bAddCostAcc(oClientInfo, lCostCenter, lCostObjective, 0);
        }

        /// <summary>One open item over the whole amount, with the payment condition of the partner (sign: incoming invoices negative).</summary>
        public bool bInitDefaultPaymentOpenItems(ClientInfo oClientInfo)
        {
            oOpenItems.mcol.Clear();
            var o = new SessionPosOpenItem();
            o.bInitCreation(oClientInfo, this);
            decimal cSign = oMember.get_lProp("OpenItemType", 0) == (int)wfEnumOpenItemTypes.wfEnumOpenItemTypeCreationNeg ? -1 : 1;
            o.oMember.set_Prop("InvoicedAmount", cSign * oMember.get_cProp("BookingAmount", 0));
            o.oMember.set_Prop("InvoicedAmountInternal", cSign * oMember.get_cProp("BookingAmountInternal", oMember.get_cProp("BookingAmount", 0)));
            o.bSetPaymentCondition(oClientInfo, this);
            return oOpenItems.bAdd(o);
        }

        /// <summary>The payment condition of the customer (debitor side) or supplier (creditor side) of the position.</summary>
        internal int glGetPartnerPaymentCondition(ClientInfo oClientInfo)
        {
            foreach (string sSide in new[] { "Debit", "Credit" })
            {
                int lType = oMember.get_lProp(sSide + "AccountType", 0), lAccount = oMember.get_lProp(sSide + "Account", 0);
                if (lType == mlDebitor) return DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdCustomers", "CustomerID=" + lAccount, 0);
                if (lType == mlCreditor) return DataMethods.glGetDBValue(oClientInfo, "PaymentConditions", "tdSuppliers", "SupplierID=" + lAccount, 0);
            }
            return 0;
        }

        /// <summary>
        /// Whether the impersonal account(s) of the position keep open items (tdImpersonalAccounts.OpenItemAccount).
        /// With both sides such accounts bMultipleAccounts is set and sErrorTranslate says so.
        /// </summary>
        public bool bIsAccountOpenItemType(ClientInfo oClientInfo, ref bool bMultipleAccounts, ref string sErrorTranslate)
        {
            int lCount = 0;
            foreach (string sSide in new[] { "Debit", "Credit" })
                if (oMember.get_lProp(sSide + "AccountType", 0) == mlImpersonal && DataMethods.gbGetDBValue(oClientInfo, "OpenItemAccount", "tdImpersonalAccounts", "AccountID=" + oMember.get_lProp(sSide + "Account", 0))) lCount++;
            bMultipleAccounts = lCount > 1;
            if (bMultipleAccounts) sErrorTranslate = "Soll- und Habenkonto führen beide Offene Posten.";
            return lCount > 0;
        }
    }
}
