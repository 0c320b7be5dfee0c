/*
 * Books payments, write-offs and exchange-rate corrections for customer (debtor) and supplier
 * (creditor) open items as positions in booking sessions. Each worker follows the same path. It
 * reads the item row from tdOpenItemsDebtMain or tdOpenItemsCredMain, resolves the journal, target
 * division and booking template from tdTransferAccountingSettings, and creates or reuses a session
 * through SessionMethods. It then fills a SessionPos with accounts and amounts, links it to the
 * item number through a SessionPosOpenItem, and saves it. Overload chains fill in defaults and
 * funnel into one worker per case. Problems are reported by adding translated messages to
 * oClientInfo.oErrors and returning false or an empty string.
 */
namespace dorrador.TalsaLor.OpenItems.TransferAccounting.FMS;

using System;
using dorrador.TalsaLor.Accounting.Main;
using dorrador.TalsaLor.OpenItems.Accounting;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using static dorrador.Sys.Data.Extensions;

/// <summary>
/// Übergabe von OP-Zahlungen
/// </summary>
public class OpenItemBooking
{
    /// <summary>
    /// Zahlung für einen Debitoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Debitor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Debitor-Konto genommen)</param>
    public static bool gbBookPaymentDebt(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID)
    {
        // Entry point for a debtor payment that is not negated: forwards with bNeg false. The next
        // overloads then add an empty booking text and the client's current booking date.
        return gbBookPaymentDebt(oClientInfo, lOpenItemID, dtPaymentDate, sCurrUnit,
            cPayment, cCashDiscount, bCompleted, lAccountID, sDocumentNumber, lDivisionNr, lCompletedAccountID, false);
    } // gbBookPaymentDebt

    /// <summary>
    /// Zahlung für einen Debitoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Debitor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Debitor-Konto genommen)</param>
    /// <param name="bNeg">Negative Zahlung setzen</param>
    public static bool gbBookPaymentDebt(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID, bool bNeg)
    {
        // Forwards with an empty booking text. The worker writes a booking text only when one is
        // given, so "" keeps whatever the template or session supplies.
        return gbBookPaymentDebt(oClientInfo, lOpenItemID, dtPaymentDate, sCurrUnit,
            cPayment, cCashDiscount, bCompleted, lAccountID, sDocumentNumber, lDivisionNr, lCompletedAccountID, bNeg, "");
    }

    /// <summary>
    /// Zahlung für einen Debitoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Debitor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Debitor-Konto genommen)</param>
    /// <param name="bNeg">Negative Zahlung setzen</param>
    /// <param name="sBookingText">Buchungstext</param>
    public static bool gbBookPaymentDebt(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID, bool bNeg, string sBookingText)
    {
        // The booking date defaults to the client's current booking date from oClientProperties.
        // The payment date stays separate and is later used as the document date.
        return gbBookPaymentDebt(oClientInfo, lOpenItemID, dtPaymentDate, sCurrUnit,
            cPayment, cCashDiscount, bCompleted, lAccountID, sDocumentNumber, lDivisionNr, lCompletedAccountID, bNeg, sBookingText, oClientInfo.oClientProperties.dtBookingDate);
    }

    /// <summary>
    /// Zahlung für einen Debitoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Debitor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Debitor-Konto genommen)</param>
    /// <param name="bNeg">Negative Zahlung setzen</param>
    /// <param name="sBookingText">Buchungstext</param>
    /// <param name="dtBookingDate">Buchungsdatum</param>
    public static bool gbBookPaymentDebt(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID, bool bNeg, string sBookingText, DateTime dtBookingDate)
    {
        // An ID of 0 means "no item given". The method returns false before anything is read or
        // written, so no session is created for this input.
        if (lOpenItemID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Offenen Posten an."));
            return false;
        }

        // The account is required: it becomes the impersonal side of the position (cash, bank or
        // other account) and is never looked up again.
        if (lAccountID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Sachkonto an."));
            return false;
        }

        // A division of 0 falls back to the client's division. This value is only the key for the
        // settings lookups (DivisionNr= filter); the division actually booked into is resolved
        // separately below.
        if (lDivisionNr == 0)
            lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

        // A payment date that gbDate does not accept is replaced by the client's booking date, so
        // the document date on the position is always set.
        if (!DataTypeFunctions.gbDate(dtPaymentDate))
            dtPaymentDate = oClientInfo.oClientProperties.dtBookingDate;

        // The three columns are read back by position, so rs[0], rs[1] and rs[2] depend on the
        // order CustomerID, OpenItemNr, DivisionNr in this list. The integer ID is appended to the
        // filter without quotes.
        FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo,
            "CustomerID,OpenItemNr,DivisionNr","tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID);
        // No row means the ID does not exist in the debtor table. The method stops here with an
        // error.
        if (rs.EOF)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der OP-Informationen."));
            return false;
        }

        // The customer ID becomes the debtor account of the position. An item with CustomerID 0
        // cannot be booked and is rejected.
        int lCustomerID = rs[0].lValue;
        if (lCustomerID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Debitorenkontos."));
            return false;
        }

        // The item number, not the internal ID, is what the SessionPosOpenItem link carries. The
        // item's own division is kept for the optional "use OP division" rule below.
        string sOpenItemNr = rs[1].sValue;
        int lDivisionNrOP = rs[2].lValue;

        // The journal comes from the setting 'BookingJournalIDPaymentDebt' of the settings
        // division, with 0 as the default. A missing row therefore reads as 0 and is reported as
        // not configured.
        int lJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
            "Setting='BookingJournalIDPaymentDebt' AND DivisionNr=" + lDivisionNr, 
            0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if(lJournalID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal für die Übergabe der Debitorenzahlungen ist nicht konfiguriert."));
            return false;
        }

        int lDivisionNrTarget;
        // Target division rule: if the general property is on, the item's own division is used;
        // otherwise the 'BookingDivision' setting of the settings division is used. Example:
        // lDivisionNr 1, property off, no setting row → 0 → falls back to 1. With the property on
        // and the item in division 3 → 3.
        bool bUseOPDivisionNr = GeneralProperties.gbGetGeneralProperty(oClientInfo, PublicStrings.GP_AccountingBookingsUseOPDivisionNr, false);

        if (bUseOPDivisionNr)
            lDivisionNrTarget = lDivisionNrOP;
        else
            lDivisionNrTarget = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingDivision' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

        // Any 0 from either branch, including an item stored with division 0, falls back to the
        // settings division. The target division is therefore never 0 when lDivisionNr is not 0.
        if (lDivisionNrTarget == 0)
            lDivisionNrTarget = lDivisionNr;
        

        // The period is derived from the booking date, not from the payment date. A payment dated
        // in an earlier period is still booked into the period of dtBookingDate.
        int lBookingPeriod = Period.glDate2Period(oClientInfo, dtBookingDate);

        bool bAddBookingProtocol;
        // Every call opens a new session of type CustPay in the target division and journal, dated
        // and in the period computed above. Callers that book many payments get one session per
        // payment.
        int lSessionID = SessionMethods.glCreateNewSession(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Debitorenzahlungen"),
            (int)wfEnumBookingJournalTypes.CustPay, lDivisionNrTarget, lJournalID, dtBookingDate, lBookingPeriod, "", out bAddBookingProtocol);
        // A session ID of 0 means creation failed. The method returns false without adding a
        // message of its own.
        if (lSessionID == 0)
            return false;

        // bInitSessionValues loads session-level defaults first. The set_Prop calls that follow
        // overwrite those properties with the values of this payment.
        SessionPos oSessionpos = new SessionPos();
        oSessionpos.bInitSessionValues(oClientInfo, lSessionID);
        oSessionpos.oMember.set_Prop(SessionPos.cnSessionID, lSessionID);
        oSessionpos.oMember.set_Prop(SessionPos.cnDivisionNr, lDivisionNrTarget);
        oSessionpos.oMember.set_Prop(SessionPos.cnDocumentNumber, sDocumentNumber);
        oSessionpos.oMember.set_Prop(SessionPos.cnDocumentDate, dtPaymentDate);
        oSessionpos.oMember.set_Prop(SessionPos.cnBookingDate, dtBookingDate);
        oSessionpos.oMember.set_Prop(SessionPos.cnBookingPeriod, lBookingPeriod);
        oSessionpos.oMember.set_Prop(SessionPos.cnUserName, oClientInfo.oClientProperties.sCurrentUser);

        //Negatives Buchen
        if (bNeg)
        {
            // Negative booking swaps the sides and negates the amount: the customer is debited,
            // the impersonal account credited. Example: cPayment 100 with bNeg → booking amount
            // -100 with the debtor on the debit side.
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lCustomerID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, -cPayment);
        }
        else
        {
            // A normal payment debits the impersonal (cash/bank) account and credits the customer
            // with the amount as given.
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lAccountID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lCustomerID);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, cPayment);
        }
        // The currency is taken as passed in; the item's own currency is not read here.
        oSessionpos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);

        int lBookingTemplateID;

        // Negative payments use their own template setting ('…Neg'). Both settings are keyed by
        // the settings division, not by the target division.
        if (bNeg)
            lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentDebtNeg'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        else
            lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingTemplateIDPaymentDebt'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

        // Template 0 means "none configured". The template is then derived from the accounts
        // already set on the position, and it fails when that derivation gives no unique result.
        // At this point the session has already been created.
        if (lBookingTemplateID == 0)
        {
            if (!oSessionpos.bInitTemplateValuesFromAccounts(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
                return false;
            }
        }
        else
        {
            // A configured template is applied by ID. Failure returns false with a separate
            // message.
            if (!oSessionpos.bInitTemplateValues(oClientInfo, lBookingTemplateID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
                return false;
            }
        }

        //Nochmal wegen Mwst, beim 1. mal wurde es mit Validierung gesetzt
        if (bNeg)
        {
            // Only the account types and accounts are written again after the template step, not
            // the amount. The amount set before the template is whatever the template step left.
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lCustomerID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
        }
        else
        {
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lAccountID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lCustomerID);
        }
        // The booking text overrides the template's text only when the caller passed a non-empty
        // one.
        if (sBookingText.bIsNotNullOrEmpty())
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingText, sBookingText);

        //OP-Referenz
        SessionPosOpenItem oSessionOpenItem = new SessionPosOpenItem();
        // The link is initialised against the position. The paid amount is set to cPayment as
        // passed, without the negation applied to the booking amount when bNeg is set. The
        // completed flag and the completed account go with it.
        oSessionOpenItem.bInitCreation(oClientInfo, oSessionpos);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnOpenItemNumber, sOpenItemNr);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnPayedAmount, cPayment);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnCashDiscount, cCashDiscount);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnSetCompleted, bCompleted);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnCompletedAccountID, lCompletedAccountID);

        //Link setzen
        oSessionpos.oOpenItems.bAdd(oSessionOpenItem);

        // Default cost accounting is added after the link and before saving, so it sees the final
        // accounts and amount.
        oSessionpos.bAddDefaultCostAcc(oClientInfo);
        // The save result is the method's result. On failure, the position is deleted by the PosID
        // read from oMember. The session created above is not touched by this cleanup.
        bool bRet = oSessionpos.bSave(oClientInfo, true, true);
        if (!bRet)
            SessionPos.bDelete(oClientInfo, oSessionpos.oMember.get_lProp(SessionPos.cnPosID));
        return bRet;
    }//gbBookPaymentDebt

    /// <summary>
    /// Zahlung für einen Kreditoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Kreditor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Kreditor-Konto genommen)</param>
    public static bool gbBookPaymentCred(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID)
    {
        // Creditor entry point: the booking date defaults to the client's booking date. The
        // creditor chain has no bNeg parameter, so supplier payments are always booked positive
        // here.
        return gbBookPaymentCred(oClientInfo, lOpenItemID, dtPaymentDate, sCurrUnit,
            cPayment, cCashDiscount, bCompleted, lAccountID, sDocumentNumber, lDivisionNr, lCompletedAccountID, oClientInfo.oClientProperties.dtBookingDate);
    }

    /// <summary>
    /// Zahlung für einen Kreditoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Kreditor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Kreditor-Konto genommen)</param>
    /// <param name="dtBookingDate">Buchungsdatum</param>
    public static bool gbBookPaymentCred(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID, DateTime dtBookingDate)
    {
        // Forwards with an empty booking text, which leaves the template's text in place.
        return gbBookPaymentCred(oClientInfo, lOpenItemID, dtPaymentDate, sCurrUnit,
            cPayment, cCashDiscount, bCompleted, lAccountID, sDocumentNumber, lDivisionNr, lCompletedAccountID, dtBookingDate, "");
    }

    /// <summary>
    /// Zahlung für einen Kreditoren OP buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Interne ID des Offenen Posten</param>
    /// <param name="dtPaymentDate">Zahlungsdatum</param>
    /// <param name="sCurrUnit">Währung</param>
    /// <param name="cPayment">Zahlbetrag</param>
    /// <param name="cCashDiscount">Skontobetrag</param>
    /// <param name="bCompleted">Wenn wahr wird der OP als abgeschlossen markiert</param>
    /// <param name="lAccountID">Kasse, Bank oder Kreditor-Konto</param>
    /// <param name="sDocumentNumber">Belegnummer der Buchungsschablonen-Position</param>
    /// <param name="lDivisionNr">Mandantennummer (wenn 0 dann Einstellung DivNr der Buchung verwenden)</param>
    /// <param name="lCompletedAccountID">Gegenkonto für Abschluss des OP (wenn null wird vom Kreditor-Konto genommen)</param>
    /// <param name="dtBookingDate">Buchungsdatum</param>
    /// <param name="sBookingText">Booking text</param>
    public static bool gbBookPaymentCred(ClientInfo oClientInfo, int lOpenItemID, DateTime dtPaymentDate, string sCurrUnit,
        decimal cPayment, decimal cCashDiscount, bool bCompleted, int lAccountID, string sDocumentNumber,
        int lDivisionNr, int lCompletedAccountID, DateTime dtBookingDate, string sBookingText)
    {
        // Same guards as the debtor worker: an item ID of 0 or an account ID of 0 is rejected
        // before any read or write.
        if (lOpenItemID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Offenen Posten an."));
            return false;
        }

        if (lAccountID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein Sachkonto an."));
            return false;
        }

        // A division of 0 falls back to the client's division for the settings lookups. An invalid
        // payment date falls back to the booking date.
        if (lDivisionNr == 0)
            lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

        if (!DataTypeFunctions.gbDate(dtPaymentDate))
            dtPaymentDate = oClientInfo.oClientProperties.dtBookingDate;

        // Here the period is computed before the item is read. As in the debtor path, it follows
        // dtBookingDate.
        int lBookingPeriod = Period.glDate2Period(oClientInfo, dtBookingDate);

        // The columns are read by position from the supplier table: SupplierID, OpenItemNr,
        // DivisionNr.
        FastRecordset rs = DataMethods.gfrsGetFastRecordset(oClientInfo,
            "SupplierID,OpenItemNr,DivisionNr", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID);
        if (rs.EOF)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der OP-Informationen."));
            return false;
        }

        // A supplier ID of 0 cannot become a creditor account and is rejected.
        int lSupplierID = rs[0].lValue;
        if (lSupplierID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Kreditorenkontos."));
            return false;
        }

        string sOpenItemNr = rs[1].sValue;
        int lDivisionNrOP = rs[2].lValue;

        // The creditor journal is configured separately under 'BookingJournalIDPaymentCred'. A
        // missing setting reads as 0 and aborts.
        int lJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingJournalIDPaymentCred' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lJournalID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal für die Übergabe der Kreditorenzahlungen ist nicht konfiguriert."));
            return false;
        }

        int lDivisionNrTarget;
        // Same target-division rule as for debtors: item division if the general property is set,
        // else the 'BookingDivision' setting, and 0 falls back to the settings division.
        bool bUseOPDivisionNr = GeneralProperties.gbGetGeneralProperty(oClientInfo, PublicStrings.GP_AccountingBookingsUseOPDivisionNr, false);

        if (bUseOPDivisionNr)
            lDivisionNrTarget = lDivisionNrOP;
        else
            lDivisionNrTarget = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingDivision' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        
        if (lDivisionNrTarget == 0)
            lDivisionNrTarget = lDivisionNr;
        


        bool bAddBookingProtocol = false;
        // Opens a new session of type CredPay. A result of 0 returns false without an extra
        // message.
        int lSessionID = SessionMethods.glCreateNewSession(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Kreditorenzahlungen"),
            (int)wfEnumBookingJournalTypes.CredPay, lDivisionNrTarget, lJournalID, dtBookingDate, lBookingPeriod, "", out bAddBookingProtocol);
        if (lSessionID == 0)
            return false;

        SessionPos oSessionpos = new SessionPos();
        oSessionpos.bInitSessionValues(oClientInfo, lSessionID);
        oSessionpos.oMember.set_Prop(SessionPos.cnSessionID, lSessionID);
        oSessionpos.oMember.set_Prop(SessionPos.cnDivisionNr, lDivisionNrTarget);
        oSessionpos.oMember.set_Prop(SessionPos.cnDocumentNumber, sDocumentNumber);
        oSessionpos.oMember.set_Prop(SessionPos.cnDocumentDate, dtPaymentDate);
        oSessionpos.oMember.set_Prop(SessionPos.cnBookingDate, dtBookingDate);
        oSessionpos.oMember.set_Prop(SessionPos.cnBookingPeriod, lBookingPeriod);
        oSessionpos.oMember.set_Prop(SessionPos.cnUserName, oClientInfo.oClientProperties.sCurrentUser);
        // For a supplier payment, the creditor is debited and the impersonal (cash/bank) account
        // is credited with the positive amount, the reverse of the debtor layout.
        oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeCreditor);
        oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lSupplierID);
        oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
        oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
        oSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, cPayment);
        oSessionpos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);

        // The template comes from 'BookingTemplateIDPaymentCred' of the settings division. 0 leads
        // to derivation from the accounts already set.
        int lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", 
            "Setting='BookingTemplateIDPaymentCred'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lBookingTemplateID == 0)
        {
            // Derivation from accounts fails when no unique template is found, and the method then
            // returns false.
            if (!oSessionpos.bInitTemplateValuesFromAccounts(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
                return false;
            }
        }
        else
        {
            // A configured template that cannot be applied returns false with its own message.
            if (!oSessionpos.bInitTemplateValues(oClientInfo, lBookingTemplateID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
                return false;
            }
        }

        //Nochmal wegen Mwst, beim 1. mal wurde es mit Validierung gesetzt
        if (lBookingTemplateID != 0)
        {
            // Accounts are written again only when a configured template was applied. When the
            // template was derived from the accounts, they stay as the derivation left them.
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeCreditor);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lSupplierID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
        }
        // A non-empty booking text replaces the template's text.
        if (sBookingText.bIsNotNullOrEmpty())
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingText, sBookingText);

        //OP-Referenz
        SessionPosOpenItem oSessionOpenItem = new SessionPosOpenItem();
        // The link carries the item number, the paid amount, the discount, the completed account
        // and the completed flag, set in that order.
        oSessionOpenItem.bInitCreation(oClientInfo, oSessionpos);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnOpenItemNumber, sOpenItemNr);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnPayedAmount, cPayment);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnCashDiscount, cCashDiscount);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnCompletedAccountID, lCompletedAccountID);
        oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnSetCompleted, bCompleted);

        //Link setzen
        oSessionpos.oOpenItems.bAdd(oSessionOpenItem);

        // Cost accounting defaults are added and the position is saved. On failure, only the
        // position is deleted by its PosID, and false is returned.
        oSessionpos.bAddDefaultCostAcc(oClientInfo);
        bool bRet = oSessionpos.bSave(oClientInfo, true, true);
        if (!bRet)
            SessionPos.bDelete(oClientInfo, oSessionpos.oMember.get_lProp(SessionPos.cnPosID));
        return bRet;
    }//gbBookPaymentCred

    /// <summary>
    /// Zahlung für einen Debitoren/Kreditoren OP der einen OP setzt
    /// </summary>
    /// <param name="oClientInfo">Interne Clientinformationen</param>
    /// <param name="oOpInfo">Der OpInfo Der OP</param>
    /// <param name="dtPaymentDate">Das Buchungsdatum</param>
    /// <param name="lSessionID">Die ID einer Buchungssitzung in die die Position geschrieben wird</param>
    /// <param name="lAccountID">Das Gegenkonto (Rechnung/Gutschrift)</param>
    /// <returns>(SessionPos) Objekt</returns>
    internal static SessionPos moSetPosFromOpenItem(ClientInfo oClientInfo, OpenItemInfo oOpInfo, DateTime dtPaymentDate, int lSessionID, int lAccountID)
    {
        // Builds one position inside a session the caller already has. Unlike the public workers,
        // it does not set SessionID or division explicitly and relies on bInitSessionValues for
        // them. The payment date becomes the booking date.
        SessionPos vSessionPos = new SessionPos();
        vSessionPos.bInitSessionValues(oClientInfo, lSessionID);
        vSessionPos.oMember.set_Prop(SessionPos.cnBookingDate, dtPaymentDate);
        // When the session supplies no document number, one is built from the short date string of
        // the payment date, the session ID and the record counter of tdOpenItemClearingBatchPos
        // plus 1. Example: session 17, counter 41 → "<date>-17-42". ToShortDateString follows the
        // current culture.
        if (vSessionPos.oMember.get_sProp(SessionPos.cnDocumentNumber, "").bIsNullOrEmpty())
            vSessionPos.oMember.set_Prop(SessionPos.cnDocumentNumber, dtPaymentDate.ToShortDateString() + "-" + lSessionID + "-" + (DataMethods.glGetDBValue(oClientInfo, "MaxRecordID", "tsRecordIDs", "TableName='tdOpenItemClearingBatchPos'", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) + 1));
        
        // The currency comes from the item info, and both amounts below are taken in that
        // currency.
        string sCurrUnit = oOpInfo.oMember.get_sProp(OpenItemInfo.cnCurrUnit, "");
        // cPayedAmount holds the largest cash discount allowed at the payment date, and the
        // payment is the open amount minus that discount. Example: open 1000, maximum discount 20
        // → payment 980, discount 20, so the item is settled in full.
        decimal cPayedAmount = oOpInfo.cGetMaxCashDiscount(dtPaymentDate, sCurrUnit);
        decimal cPayment = oOpInfo.cGetOpenAmount(sCurrUnit);
        cPayment -= cPayedAmount;

        // Customer items debit the given impersonal account and credit the customer. Supplier
        // items debit the supplier and credit the impersonal account. If neither flag is set, the
        // accounts stay at the session defaults.
        if (oOpInfo.bCustomer)
        {
            vSessionPos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            vSessionPos.oMember.set_Prop(SessionPos.cnDebitAccount, lAccountID);
            vSessionPos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            vSessionPos.oMember.set_Prop(SessionPos.cnCreditAccount, oOpInfo.oMember.get_lProp(OpenItemInfo.cnCustomerID));
        }
        else if (oOpInfo.bSupplier)
        {
            vSessionPos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeCreditor);
            vSessionPos.oMember.set_Prop(SessionPos.cnDebitAccount, oOpInfo.oMember.get_lProp(OpenItemInfo.cnSupplierID));
            vSessionPos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            vSessionPos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
        }

        // The amount and currency are set after the accounts so that template derivation below
        // sees a complete position.
        vSessionPos.oMember.set_Prop(SessionPos.cnBookingAmount, cPayment);
        vSessionPos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);

        // Derivation from the accounts is tried first. Only when it fails is a configured template
        // read, keyed by the client's division rather than the item's. Items without the customer
        // flag use the creditor setting.
        if (!vSessionPos.bInitTemplateValuesFromAccounts(oClientInfo))
        {
            //Davon ausgehen das es eine Sammelbuchung ist
            int lBookingTemplateID;
            if (oOpInfo.bCustomer)
            {
                lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                    "Setting='BookingTemplateIDPaymentDebt' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr,
                    0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            else
            {
                lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                    "Setting='BookingTemplateIDPaymentCred' AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr,
                    0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }
            // A configured ID above 0 is applied. Its result is not checked, and with no
            // configured template the position continues without one.
            if (lBookingTemplateID > 0)
                vSessionPos.bInitTemplateValues(oClientInfo, lBookingTemplateID);
        }

        // The link records payment and discount as computed above. No completed flag is set here.
        SessionPosOpenItem vSessionOpenItem = new SessionPosOpenItem();
        vSessionOpenItem.bInitCreation(oClientInfo, vSessionPos);
        vSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnPayedAmount, cPayment);
        vSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnCashDiscount, cPayedAmount);
        vSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnOpenItemNumber, oOpInfo.oMember.get_sProp(OpenItemInfo.cnOpenItemNr, ""));
        vSessionPos.oOpenItems.bAdd(vSessionOpenItem);

        // The save result is not returned. The caller receives the position object whether or not
        // the save succeeded.
        vSessionPos.bAddDefaultCostAcc(oClientInfo);
        vSessionPos.bSave(oClientInfo, true, true);

        return vSessionPos;
    }

    /// <summary>
    /// Debitoren-Zahlungs-Liste buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="sXmlValues">XML-Werte als String</param>
    public static bool gbAddPaymentListDebt(ClientInfo oClientInfo, string sXmlValues)
    {
        // The XML text is parsed first. A parse failure is written to the system event log only,
        // not to oErrors, and returns before any transaction is opened.
        XmlDocument oXmlValues = new XmlDocument();
        if (!oXmlValues.loadXML(sXmlValues))
        {
            oClientInfo.LogSysEvent("gbAddPaymentList: error parsing values: " + oXmlValues.parseError.reason);
            return false;
        }

        // All payments of the list run in one transaction, so either every listed item is booked
        // or the list is rolled back as a whole.
        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

        // Each OpenItem child of the root element is one payment. Its sub-node names (OpenItemID,
        // PaymentDate, CurrUnit, PaymentAmount, CashDiscount, Completed, AccountID,
        // DocumentNumber, CompletedAccountID, RemainAmount) form the expected input format.
        foreach (XmlNode oXmlOpenItem in oXmlValues.documentElement.selectNodes("OpenItem"))
        {
            int lOpenItemId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "OpenItemID"));
            DateTime dtPaymentDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "PaymentDate"));
            string sCurrUnit = XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "CurrUnit");
            decimal cPayment = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "PaymentAmount"));
            decimal cCashDiscount = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "CashDiscount"));
            bool bComplete = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "Completed"));
            int lAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "AccountID"));
            string sDocumentNumber = XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "DocumentNumber");
            int lCompletedAccountId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "CompletedAccountID"));
            // RemainAmount is read only to decide the completed flag and is not passed on.
            decimal cRemainAmount = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "RemainAmount"));

            // Wenn Betrags-Rest gleich 0 dann gleich als abgeschlossen markieren.
            if (cRemainAmount == 0)
                bComplete = true;

            // Entries whose ID converts to 0 are skipped silently instead of failing the whole
            // list.
            if (lOpenItemId != 0)
            {
                // Each entry is booked in the client's division through the short overload. That
                // overload books with no negation, an empty booking text and the client's booking
                // date.
                bool bSucc = gbBookPaymentDebt(oClientInfo, lOpenItemId, dtPaymentDate, sCurrUnit, cPayment, cCashDiscount, 
                    bComplete, lAccountID, sDocumentNumber, oClientInfo.oClientProperties.lDivisionNr, lCompletedAccountId);
                if (!bSucc)
                {
                    // On the first failure, the item number is appended in parentheses after the
                    // worker's message so the user can see which entry failed. The whole
                    // transaction is then rolled back, undoing the earlier entries of the list.
                    oClientInfo.oErrors.bAdd("(" + Dictionary.gsTranslate(oClientInfo, "OP-Nr.") + " " + 
                                             DataMethods.gsGetDBValue(oClientInfo,"OpenItemNr", "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemId) + ")");
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
            }
        }

        // The commit result becomes the method result. A list without OpenItem nodes still opens
        // and commits an empty transaction.
        return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
    }

    /// <summary>
    /// Kreditoren-Zahlungs-Liste buchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="sXmlValues">XML-Werte als String</param>
    public static bool gbAddPaymentListCred(ClientInfo oClientInfo, string sXmlValues)
    {
        // Same as the debtor list: a parse error goes to the system log only and returns false
        // before the transaction.
        XmlDocument oXmlValues = new XmlDocument();
        if (!oXmlValues.loadXML(sXmlValues))
        {
            oClientInfo.LogSysEvent("gbAddPaymentList: error parsing values: " + oXmlValues.parseError.reason);
            return false;
        }

        // Starts one transaction that covers every creditor payment in the list.
        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

        foreach (XmlNode oXmlOpenItem in oXmlValues.documentElement.selectNodes("OpenItem"))
        {
            // Reads the same sub-nodes as the debtor list. Only the order of CompletedAccountID
            // and DocumentNumber differs.
            int lOpenItemId = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "OpenItemID"));
            DateTime dtPaymentDate = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "PaymentDate"));
            string sCurrUnit = XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "CurrUnit");
            decimal cPayment = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "PaymentAmount"));
            decimal cCashDiscount = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "CashDiscount"));
            bool bComplete = DataTypeFunctions.gbCBool(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "Completed"));
            int lAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "AccountID"));
            int lCompletedAccountID = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "CompletedAccountID"));
            string sDocumentNumber = XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "DocumentNumber");
            decimal cRemainAmount = DataTypeFunctions.gcCCur(XmlFunctions.gsGetXMLSubNodeText(oXmlOpenItem, "RemainAmount"));

            // Wenn Betrags-Rest gleich 0 dann gleich als abgeschlossen markieren.
            if (cRemainAmount == 0)
                bComplete = true;

            // Entries without an item ID are skipped. The others are booked through the creditor
            // worker in the client's division with the client's booking date.
            if (lOpenItemId != 0)
            {
                bool bSucc = gbBookPaymentCred(oClientInfo, lOpenItemId, dtPaymentDate, sCurrUnit, cPayment, cCashDiscount,
                    bComplete, lAccountID, sDocumentNumber, oClientInfo.oClientProperties.lDivisionNr, lCompletedAccountID);
                if (!bSucc)
                {
                    // On failure the item number is read from the creditor table and appended to
                    // the messages, then everything booked so far in this list is rolled back.
                    oClientInfo.oErrors.bAdd("(" + Dictionary.gsTranslate(oClientInfo, "OP-Nr.") + " " +
                                             DataMethods.gsGetDBValue(oClientInfo, "OpenItemNr", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemId) + ")");
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    return false;
                }
            }
        }

        // Returns whether the commit succeeded.
        return oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
    }

    /// <summary>
    /// Debitoren OP mit Skonto ausbuchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">ID des OP</param>
    /// <param name="lAccountID">ID des Skontokontos</param>
    /// <param name="lCostCenter">Kostenstelle</param>
    /// <param name="lCostObjective">Kostenträger</param>
    public static bool gbOpenItemCompleteDebt(ClientInfo oClientInfo, int lOpenItemID, int lAccountID, int lCostCenter, int lCostObjective)
    {
        // Maps the string result to a bool: an empty string is failure. Any non-empty result,
        // including "-1" for "already zero, only marked completed", counts as success.
        string sRet = gsOpenItemCompleteDebt(oClientInfo, lOpenItemID, lAccountID, lCostCenter, lCostObjective);
        if (sRet.bIsNullOrEmpty())
            return false;

        return true;
    }

    /// <summary>
    /// Debitoren OP mit Skonto ausbuchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">ID des OP</param>
    /// <param name="lAccountID">ID des Skontokontos</param>
    /// <param name="lCostCenter">Kostenstelle</param>
    /// <param name="lCostObjective">Kostenträger</param>
    public static string gsOpenItemCompleteDebt(ClientInfo oClientInfo, int lOpenItemID, int lAccountID, int lCostCenter, int lCostObjective)
    {
        // Defaults: session 0 (create a new one), no booking text, position source 0.
        return gsOpenItemCompleteDebt(oClientInfo, lOpenItemID, lAccountID, lCostCenter, lCostObjective, 0, "", 0);
    }

    /// <summary>
    /// Debitoren OP mit Skonto ausbuchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">ID des OP</param>
    /// <param name="lAccountID">ID des Skontokontos</param>
    /// <param name="lCostCenter">Kostenstelle</param>
    /// <param name="lCostObjective">Kostenträger</param>
    /// <param name="lSessionID">Die zu verwendende Buchungssitzung</param>
    /// <param name="sBookingText">Der Buchungstext</param>
    /// <param name="lSessionPosSource">Die Quelle der Buchungsposition</param>
    public static string gsOpenItemCompleteDebt(ClientInfo oClientInfo, int lOpenItemID, int lAccountID, int lCostCenter,
        int lCostObjective, int lSessionID, string sBookingText, int lSessionPosSource)
    {
        // Uses the client's booking date as the booking and document date of the write-off
        // positions.
        return gsOpenItemCompleteDebt(oClientInfo, lOpenItemID, lAccountID, lCostCenter, lCostObjective, lSessionID, sBookingText,
            lSessionPosSource, oClientInfo.oClientProperties.dtBookingDate);
    }

    /// <summary>
    /// Debitoren OP mit Skonto ausbuchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">ID des OP</param>
    /// <param name="lAccountID">ID des Skontokontos</param>
    /// <param name="lCostCenter">Kostenstelle</param>
    /// <param name="lCostObjective">Kostenträger</param>
    /// <param name="lSessionID">Die zu verwendende Buchungssitzung</param>
    /// <param name="sBookingText">Der Buchungstext</param>
    /// <param name="lSessionPosSource">Die Quelle der Buchungsposition</param>
    /// <param name="dtBookingDate">Das Buchungsdatum</param>
    public static string gsOpenItemCompleteDebt(ClientInfo oClientInfo, int lOpenItemID, int lAccountID, int lCostCenter,
        int lCostObjective, int lSessionID, string sBookingText, int lSessionPosSource, DateTime dtBookingDate)
    {
        // Writes off the remaining amount of a debtor item. The return value is a ';'-separated
        // list of the new PosIDs, "-1" when nothing had to be booked, or "" on error.
        if (lOpenItemID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Offenen Posten an."));
            return "";
        }

        // lAccountIDOrg records whether the caller named a write-off account. When it is 0, a
        // separate account is resolved for every tax split, and lAccountID is overwritten in each
        // pass.
        int lAccountIDOrg = lAccountID;
        // The settings division is always the client's division in this worker. There is no
        // parameter for it.
        int lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

        // Columns are read by name here, so their order in the list does not matter.
        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
            "CustomerID, OpenItemNr, CurrUnit, SumInvoiced, SumPayed, SumCashDiscount, PaymentCondition, VATNotDue,DivisionNr",
            "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID);
        if (rs.EOF)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der OP-Daten."));
            return "";
        }

        int lCustomerID = rs.get_Item("CustomerID").lValue;
        string sOpenItemNr = rs.get_Item("OpenItemNr").sValue;
        string sCurrUnit = rs.get_Item("CurrUnit").sValue;
        // Remainder in item currency = invoiced − paid − discount. Example: 1190 − 1000 − 0 = 190,
        // which is the amount to write off.
        decimal cAmount = rs.get_Item("SumInvoiced").cValue - rs.get_Item("SumPayed").cValue - rs.get_Item("SumCashDiscount").cValue;
        // The same remainder is converted to the internal currency, passing -1 as the convert
        // call's second argument. Both amounts are handed to the split function below.
        decimal cAmountInt = Currencies.gcCurrConvert(oClientInfo, cAmount, -1, sCurrUnit);
        int lPaymentCondition = rs.get_Item("PaymentCondition").lValue;
        int lDivisionNrOp = rs.get_Item("DivisionNr").lValue;

        bool bVATNotDue = false;
        // The item counts as "VAT not due" only when its VATNotDue value equals the NetPayment
        // enum value. This changes the account choice and the position flags.
        if (rs.get_Item("VATNotDue").lValue == (int)PublicEnums.wfEnumTransferAccountingVATNotDueType.NetPayment)
            bVATNotDue = true;

        // Nothing is booked when both the foreign and the internal remainder are 0. The item is
        // marked Completed=-1 directly and "-1" is returned, so callers can tell this case apart
        // from a list of position IDs.
        if (cAmount == 0 && cAmountInt == 0)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsDebtMain", "Completed=-1", "OpenItemID=" + lOpenItemID);
            return "-1";
        }

        // The debtor payment journal is reused for write-offs. A missing setting aborts before any
        // session is created.
        int lJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", 
            "Setting='BookingJournalIDPaymentDebt' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lJournalID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal für die Übergabe der Debitorenzahlungen ist nicht konfiguriert."));
            return "";
        }

        int lDivisionNrTarget;
        // Same target-division resolution as in the payment workers.
        bool bUseOPDivisionNr = GeneralProperties.gbGetGeneralProperty(oClientInfo, PublicStrings.GP_AccountingBookingsUseOPDivisionNr, false);

        if (bUseOPDivisionNr)
            lDivisionNrTarget = lDivisionNrOp;
        else
            lDivisionNrTarget = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingDivision' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

        if (lDivisionNrTarget == 0)
            lDivisionNrTarget = lDivisionNr;

        bool bAddBookingProtocol = false;
        // A session is created only when the caller passed none. It is created with the client's
        // booking date and current period, while the positions themselves use dtBookingDate.
        if (lSessionID == 0)
        {
            // Buchungssitzung anlegen
            lSessionID = SessionMethods.glCreateNewSession(oClientInfo,
                Dictionary.gsTranslate(oClientInfo, "Offene Posten Debitoren ausbuchen"),
                (int)wfEnumBookingJournalTypes.CustOpClearing, lDivisionNrTarget, lJournalID, oClientInfo.oClientProperties.dtBookingDate,
                oClientInfo.oClientProperties.lCurrentPeriod, "", out bAddBookingProtocol);
        }
        // Covers both a failed creation and the case where the caller's session ID was 0 and
        // creation failed.
        if (lSessionID == 0)
            return "";

        // The remainder is split into CashDiscountSplit entries, each with a tax key and an
        // amount. An empty split list means no tax code could be found, and the item number
        // replaces $1 in the message.
        Collection vSplits = BasicFunctions.mcolGetCashDiscountSplitCust(oClientInfo, sOpenItemNr, lCustomerID, cAmount, cAmountInt);
        if (vSplits.Count() < 1)
        {
            string sErr = Dictionary.gsTranslate(oClientInfo, "Steuercode des Offenen Posten $1 für Ausbuchen konnte nicht ermittelt werden.");
            sErr = StringFunctions.Replace(sErr, "$1", sOpenItemNr);
            oClientInfo.oErrors.bAdd(sErr);
            return "";
        }

        //Transaktion starten
        if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
        {
            // The transaction begins only after session creation and splitting. A session created
            // above is therefore not part of it.
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Starten der Transaktion"));
            return "";
        }

        // Collects the PosID of each saved split. Example: two splits saved as 501 and 502 →
        // "501;502".
        string sPosIds = "";

        foreach (CashDiscountSplit oSplit in vSplits)
        {
            if (lAccountIDOrg == 0)
            {
                // For VAT-not-due items, one fixed account is looked up by name in
                // tdBookingAccounts for the target division. Every split then uses that same
                // account regardless of its tax key.
                if (bVATNotDue)
                {
                    lAccountID = DataMethods.glGetDBValue(oClientInfo, PublicNames.ImpersonalAccountID, "tdBookingAccounts",
                        PublicNames.AccountName + "='" + PublicProperties.cnDefAccountPrePayReq + "' AND DivisionNr=" + lDivisionNrTarget, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // If that fixed account is missing, the transaction is rolled back and "" is
                    // returned.
                    if (lAccountID == 0)
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        string sErr = Dictionary.gsTranslate(oClientInfo,
                            "Das Festkonto \"Angeforderte Anzahlungen\" konnte nicht ermittelt werden.");
                        sErr = StringFunctions.Replace(sErr, "$1", oSplit.lTaxKey);
                        oClientInfo.oErrors.bAdd(sErr);
                        return "";
                    }
                }
                else
                {
                    // Otherwise the default clearing account for the split's tax key in the target
                    // division is used. Splits with different tax keys can get different accounts.
                    lAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.CustClearing, oSplit.lTaxKey, lDivisionNrTarget);
                    // Without a default account for the tax key, the transaction is rolled back
                    // and the tax key is placed into the message at $1.
                    if (lAccountID == 0)
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        string sErr = Dictionary.gsTranslate(oClientInfo,
                            "Das Standardkonto zum Ausbuchen für Offene Posten für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                        sErr = StringFunctions.Replace(sErr, "$1", oSplit.lTaxKey);
                        oClientInfo.oErrors.bAdd(sErr);
                        return "";
                    }
                }
            }

            // Buchungsposition innerhalb der Sitzung anlegen
            SessionPos oSessionpos = new SessionPos();
            // Each split gets its own position in the same session. The item number serves as
            // document number, the document date, booking date and period all follow
            // dtBookingDate, the impersonal account is debited and the customer credited with the
            // split amount.
            oSessionpos.bInitSessionValues(oClientInfo, lSessionID);
            oSessionpos.oMember.set_Prop(SessionPos.cnSessionID, lSessionID);
            oSessionpos.oMember.set_Prop(SessionPos.cnDivisionNr, lDivisionNrTarget);
            oSessionpos.oMember.set_Prop(SessionPos.cnDocumentNumber, sOpenItemNr);
            oSessionpos.oMember.set_Prop(SessionPos.cnDocumentDate, dtBookingDate);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingDate, dtBookingDate);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingPeriod, Period.glDate2Period(oClientInfo, dtBookingDate));
            oSessionpos.oMember.set_Prop(SessionPos.cnUserName, oClientInfo.oClientProperties.sCurrentUser);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lAccountID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lCustomerID);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, oSplit.cCashDiscount);
            oSessionpos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);

            //Buchungsschablone für Mehrsteuersätze
            int lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", 
                "Setting='BookingTemplateIDPaymentCompleteDebt'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The template setting is read inside the loop, keyed by the settings division. 0
            // means the template is derived from the accounts, and any failure rolls back all
            // splits saved so far.
            if (lBookingTemplateID == 0)
            {
                if (!oSessionpos.bInitTemplateValuesFromAccounts(oClientInfo))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
                    return "";
                }
            }
            else
            {
                if (!oSessionpos.bInitTemplateValues(oClientInfo, lBookingTemplateID))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
                    return "";
                }
            }
            
            // The caller's text, if any, replaces the template text on every split.
            if (sBookingText.bIsNotNullOrEmpty())
                oSessionpos.oMember.set_Prop(SessionPos.cnBookingText, sBookingText);

            // The source value is stored as passed (0 for the short overloads). VAT-not-due items
            // are flagged on each position.
            oSessionpos.oMember.set_Prop(SessionPos.cnSessionPosSource, lSessionPosSource);
            if (bVATNotDue)
                oSessionpos.oMember.set_Prop(SessionPos.cnSessionPosFlags, wfEnumSessionPosFlags.Fibu_MwstNichtFaellig);

            // The split's tax key is set after the template step and before bRecalc, so the
            // recalculation uses the tax key of this split.
            oSessionpos.oMember.set_Prop(SessionPos.cnTaxKey, oSplit.lTaxKey);

            oSessionpos.bRecalc(oClientInfo);

            //OP-Referenz
            SessionPosOpenItem oSessionOpenItem = new SessionPosOpenItem();
            // The link takes the item's payment condition when one is stored (non-zero).
            oSessionOpenItem.bInitCreation(oClientInfo, oSessionpos);

            if (lPaymentCondition != 0)
                oSessionOpenItem.bSetPaymentCondition(oClientInfo, lPaymentCondition);

            oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnOpenItemNumber, sOpenItemNr);
            // The written-off amount is recorded on the link as a negative invoiced amount, not as
            // a payment or discount. Example: split 190 → invoiced -190.
            oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnInvoicedAmount, -oSplit.cCashDiscount);
            oSessionpos.oOpenItems.bAdd(oSessionOpenItem);

            //Kostenrechnungsverträge
            if (BasicFunctions.gbAccountCostAcc(oClientInfo, lAccountID))
            {
                //Wenn Konto ein Kostenrechnungs-Vertrag ist, wird zwingend ein Vertrag gesucht.
                //Falls der ermittelt werden kann, wird die Zeile speziell verbucht,
                //falls er nicht ermittelt werden kann, wird Anhand der Tabelle die Standardkontierung vorgenommen.
                oSessionpos.bAddCostAcc(oClientInfo, lCostCenter, lCostObjective, 0);
            }

            // A failed save rolls back every split of this call and names the item in the message.
            if (!oSessionpos.bSave(oClientInfo, true, true))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ausbuchen des Offenen Posten.") + " " + sOpenItemNr);
                return "";
            }

            // Separator only between entries, so the list has no leading or trailing ';'.
            if (sPosIds.bIsNotNullOrEmpty())
                sPosIds += ";";
            sPosIds += oSessionpos.oMember.get_lProp(SessionPos.cnPosID);
        }

        // All splits are committed together, and the ID list is returned.
        oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

        if (sPosIds.bIsNullOrEmpty())
            return "-1";

        return sPosIds;
    }

    /// <summary>
    /// Kreditoren OP mit Skonto ausbuchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">ID des OP</param>
    /// <param name="lAccountID">ID des Skontokontos</param>
    /// <param name="lCostCenter">Kostenstelle</param>
    /// <param name="lCostObjective">Kostenträger</param>
    public static bool gbOpenItemCompleteCred(ClientInfo oClientInfo, int lOpenItemID, int lAccountID, int lCostCenter, int lCostObjective)
    {
        // Creditor write-off without booking text. The bool result hides the position IDs that the
        // debtor variant returns.
        return gbOpenItemCompleteCred(oClientInfo, lOpenItemID, lAccountID, lCostCenter, lCostObjective, "");
    }

    /// <summary>
    /// Kreditoren OP mit Skonto ausbuchen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">ID des OP</param>
    /// <param name="lAccountID">ID des Skontokontos</param>
    /// <param name="lCostCenter">Kostenstelle</param>
    /// <param name="lCostObjective">Kostenträger</param>
    /// <param name="sBookingText">Die Buchungstext</param>
    public static bool gbOpenItemCompleteCred(ClientInfo oClientInfo, int lOpenItemID, int lAccountID, int lCostCenter, int lCostObjective, string sBookingText)
    {
        // Writes off the remainder of a creditor item. Unlike the debtor worker, it always opens
        // its own session, has no VAT-not-due handling, and books with the client's booking date
        // and current period.
        if (lOpenItemID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie einen Offenen Posten an."));
            return false;
        }

        // A caller-given account (non-zero) is used for every split. Otherwise an account is
        // resolved per tax key.
        int lAccountIDOrg = lAccountID;
        int lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
        DateTime dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;

        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
            "SupplierID, OpenItemNr, CurrUnit, SumInvoiced, SumPayed, SumCashDiscount, PaymentCondition,DivisionNr", "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID);
        if (rs.EOF)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der OP-Daten."));
            return false;
        }

        int lSupplierID = rs.get_Item("SupplierID").lValue;
        string sOpenItemNr = rs.get_Item("OpenItemNr").sValue;
        string sCurrUnit = rs.get_Item("CurrUnit").sValue;
        // Remainder in item currency = invoiced − paid − discount, with a converted internal
        // amount as in the debtor path.
        decimal cAmount = rs.get_Item("SumInvoiced").cValue - rs.get_Item("SumPayed").cValue - rs.get_Item("SumCashDiscount").cValue;
        decimal cAmountInt = Currencies.gcCurrConvert(oClientInfo, cAmount, -1, sCurrUnit);
        int lPaymentCondition = rs.get_Item("PaymentCondition").lValue;
        int lDivisionNrOp = rs.get_Item("DivisionNr").lValue;

        // When both remainders are 0, the item is only marked completed, and true is returned
        // without any booking.
        if (cAmount == 0 && cAmountInt == 0)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdOpenItemsCredMain", "Completed=-1", "OpenItemID=" + lOpenItemID);
            return true;
        }

        // Uses the creditor payment journal of the client's division.
        int lJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", 
            "Setting='BookingJournalIDPaymentCred' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lJournalID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal für die Übergabe der Kreditorenzahlungen ist nicht konfiguriert."));
            return false;
        }

        int lDivisionNrTarget;
        // Target division: the item's division if the general property is set, else the
        // 'BookingDivision' setting, with 0 falling back to the client's division.
        bool bUseOPDivisionNr = GeneralProperties.gbGetGeneralProperty(oClientInfo, PublicStrings.GP_AccountingBookingsUseOPDivisionNr, false);

        if (bUseOPDivisionNr)
            lDivisionNrTarget = lDivisionNrOp;
        else
            lDivisionNrTarget = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='BookingDivision' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

        if (lDivisionNrTarget == 0)
            lDivisionNrTarget = lDivisionNr;
        

        bool bAddBookingProtocol = false;

        // Buchungssitzung anlegen
        int lSessionID = SessionMethods.glCreateNewSession(oClientInfo, 
            Dictionary.gsTranslate(oClientInfo, "Offene Posten Kreditoren ausbuchen"),
            (int)wfEnumBookingJournalTypes.CredOpClearing, lDivisionNrTarget, lJournalID, oClientInfo.oClientProperties.dtBookingDate,
            oClientInfo.oClientProperties.lCurrentPeriod, "", out bAddBookingProtocol);
        // A session of type CredOpClearing is always created here. A result of 0 returns false.
        if (lSessionID == 0)
            return false;

        // Splits the remainder by tax key for the supplier. No splits means no tax code, and an
        // error naming the item is added.
        Collection vSplits = BasicFunctions.mcolGetCashDiscountSplitSupp(oClientInfo, sOpenItemNr, lSupplierID, cAmount, cAmountInt);
        if (vSplits.Count() < 1)
        {
            string sErr = Dictionary.gsTranslate(oClientInfo, "Steuercode des Offenen Posten $1 für Ausbuchen konnte nicht ermittelt werden.");
            sErr = StringFunctions.Replace(sErr, "$1", sOpenItemNr);
            oClientInfo.oErrors.bAdd(sErr);
            return false;
        }

        //Transaktion starten
        if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
        {
            // Starts the transaction after session creation, so the session is outside it.
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Starten der Transaktion"));
            return false;
        }

        foreach (CashDiscountSplit oSplit in vSplits)
        {
            if (lAccountIDOrg == 0)
            {
                // Default supplier clearing account per tax key and target division. If it is
                // missing, everything in the transaction is rolled back.
                lAccountID = BasicFunctions.glGetDefaultAccount(oClientInfo, wfEnumDefaultAccountTypes.SuppClearing, oSplit.lTaxKey, lDivisionNrTarget);
                if (lAccountID == 0)
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    string sErr = Dictionary.gsTranslate(oClientInfo, "Das Standardkonto zum Ausbuchen für Offene Posten für Steuerschlüssel $1 konnte nicht ermittelt werden.");
                    sErr = StringFunctions.Replace(sErr, "$1", oSplit.lTaxKey);
                    oClientInfo.oErrors.bAdd(sErr);
                    return false;
                };
            }

            // Buchungsposition innerhalb der Sitzung anlegen
            SessionPos oSessionpos = new SessionPos();
            // The supplier is debited and the impersonal account credited with the split amount.
            // The booking period is the client's current period, not a period derived from the
            // date.
            oSessionpos.bInitSessionValues(oClientInfo, lSessionID);
            oSessionpos.oMember.set_Prop(SessionPos.cnSessionID, lSessionID);
            oSessionpos.oMember.set_Prop(SessionPos.cnDivisionNr, lDivisionNrTarget);
            oSessionpos.oMember.set_Prop(SessionPos.cnDocumentNumber, sOpenItemNr);
            oSessionpos.oMember.set_Prop(SessionPos.cnDocumentDate, dtBookingDate);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingDate, oClientInfo.oClientProperties.dtBookingDate);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingPeriod, oClientInfo.oClientProperties.lCurrentPeriod);
            oSessionpos.oMember.set_Prop(SessionPos.cnUserName, oClientInfo.oClientProperties.sCurrentUser);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeCreditor);
            oSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lSupplierID);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            oSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
            oSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, oSplit.cCashDiscount);
            oSessionpos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);

            int lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", 
                "Setting='BookingTemplateIDPaymentCompleteCred'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The template comes from 'BookingTemplateIDPaymentCompleteCred' or is derived from
            // the accounts. Either failure rolls back all splits.
            if (lBookingTemplateID == 0)
            {
                if (!oSessionpos.bInitTemplateValuesFromAccounts(oClientInfo))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Übergabe-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
                    return false;
                }
            }
            else
            {
                if (!oSessionpos.bInitTemplateValues(oClientInfo, lBookingTemplateID))
                {
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
                    return false;
                }
            }
            
            // Overrides the template text only when text was given.
            if(sBookingText.bIsNotNullOrEmpty())
                oSessionpos.oMember.set_Prop(SessionPos.cnBookingText, sBookingText);

            // Sets the tax key of the split, then recalculates with it.
            oSessionpos.oMember.set_Prop(SessionPos.cnTaxKey, oSplit.lTaxKey);

            oSessionpos.bRecalc(oClientInfo);

            //OP-Referenz
            SessionPosOpenItem oSessionOpenItem = new SessionPosOpenItem();
            // Copies the payment condition to the link when one is stored.
            oSessionOpenItem.bInitCreation(oClientInfo, oSessionpos);

            if (lPaymentCondition != 0)
                oSessionOpenItem.bSetPaymentCondition(oClientInfo, lPaymentCondition);

            oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnOpenItemNumber, sOpenItemNr);
            // Records the split as a negative invoiced amount on the item link.
            oSessionOpenItem.oMember.set_Prop(SessionPosOpenItem.cnInvoicedAmount, -oSplit.cCashDiscount);
            oSessionpos.oOpenItems.bAdd(oSessionOpenItem);

            //Kostenrechnungsverträge
            if (BasicFunctions.gbAccountCostAcc(oClientInfo, lAccountID))
            {
                //Wenn Konto ein Kostenrechnungs-Vertrag ist, wird zwingend ein Vertrag gesucht.
                //Falls der ermittelt werden kann, wird die Zeile speziell verbucht,
                //falls er nicht ermittelt werden kann, wird Anhand der Tabelle die Standardkontierung vorgenommen.
                oSessionpos.bAddCostAcc(oClientInfo, lCostCenter, lCostObjective, 0);
            }

            // A failed save rolls back all splits of the item.
            if (!oSessionpos.bSave(oClientInfo, true, true))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ausbuchen des Offenen Posten.") + " " + sOpenItemNr);
                return false;
            }
        }
        
        // Commits all split positions. The method returns true after the commit.
        oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

        return true;
    }

    /// <summary>
    /// Offene Posten Forderungen mit Kursdifferenz und dadurch mit Anzahlung ergibt 0 in Fremdwährung und auf Null stellen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Debitor-Offener Posten ID</param>
    /// <param name="lOpenItemSubID">Offener Posten Splitt ID</param>
    public static bool gbBookOpenItemCombineDebtCurrRateWinLoss(ClientInfo oClientInfo, int lOpenItemID, int lOpenItemSubID)
    {
        // OP laden und prüfen ob Internal-Werte Differenz hat und Original-Werte 0 sind
        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
            "SumInvoiced, SumPayed, SumCashDiscount, SumInvoicedInternal, SumPayedInternal, SumCashDiscountInternal, CurrUnit, CustomerID, DivisionNr, OpenItemNr",
            "tdOpenItemsDebtMain", "OpenItemID=" + lOpenItemID);
        // Handles a foreign-currency debtor item whose foreign remainder is 0 but whose internal
        // remainder is not. Example: invoiced 100 USD = 92 internal, paid 100 USD = 90 internal →
        // foreign 0, internal 2, so 2 is booked as an exchange-rate difference.
        if (rs.EOF)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der OP-Daten."));
            return false;
        }
        string sCurrUnit = rs.get_Item("CurrUnit").sValue;
        // Items already in the internal currency (compared case-insensitively) need no correction
        // and return true.
        if (sCurrUnit.ToLower() == Currencies.gsCurrUnitInternal(oClientInfo, -1).ToLower())
            return true;
            
        decimal cAmount = rs.get_Item("SumInvoiced").cValue - rs.get_Item("SumPayed").cValue - rs.get_Item("SumCashDiscount").cValue;
        // Any foreign remainder left means the item is not settled in its own currency, so nothing
        // is booked.
        if (cAmount != 0)       // nur wenn Original-Werte 0
            return true;

        decimal cAmountInt = rs.get_Item("SumInvoicedInternal").cValue - rs.get_Item("SumPayedInternal").cValue - rs.get_Item("SumCashDiscountInternal").cValue;
        // An internal remainder of 0 means there is no difference to book.
        if (cAmountInt == 0)    // nur wenn Internal-Werte nicht 0
            return true;

        // In this method the division comes from the item itself. It keys the journal, template
        // and 'BookingDivision' settings.
        int lDivisionNr = rs.get_Item("DivisionNr").lValue;
        int lJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
            "Setting='BookingJournalIDPaymentDebt' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lJournalID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal für die Übergabe der Debitorenzahlungen ist nicht konfiguriert."));
            return false;
        }

        // Mandant aus OP?
        int lDivisionNrTarget;
        bool bUseOPDivisionNr = GeneralProperties.gbGetGeneralProperty(oClientInfo, PublicStrings.GP_AccountingBookingsUseOPDivisionNr, false);
        if (bUseOPDivisionNr)
            lDivisionNrTarget = lDivisionNr;           
        else
            lDivisionNrTarget = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingDivision' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lDivisionNrTarget == 0)
            lDivisionNrTarget = lDivisionNr;
            
        bool bAddBookingProtocol = false;
        // A CustOpClearing session is opened with the client's booking date and current period.
        // Failure gets its own message here.
        int lSessionID = SessionMethods.glCreateNewSession(oClientInfo,
           Dictionary.gsTranslate(oClientInfo, "Offene Posten Debitoren ausbuchen"),
           (int)wfEnumBookingJournalTypes.CustOpClearing, lDivisionNrTarget, lJournalID, oClientInfo.oClientProperties.dtBookingDate,
           oClientInfo.oClientProperties.lCurrentPeriod, "", out bAddBookingProtocol);
        if (lSessionID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Anlage der Buchungssitzung für die Kursdifferenzbuchung."));
            return false;
        }

        // Buchung internes Währungsformat
        bool bLoss = false;
        // The sign decides the direction, and the amount is made positive. Example: internal
        // remainder -3 → bLoss true, amount 3.
        if (cAmountInt < 0)
        {
            bLoss = true;
            cAmountInt = -cAmountInt;
        }
        // The position is initialised from the session and placed in the target division.
        SessionPos opSessionpos = new SessionPos();
        opSessionpos.bInitSessionValues(oClientInfo, lSessionID);
        opSessionpos.oMember.set_Prop(SessionPos.cnSessionID, lSessionID);
        opSessionpos.oMember.set_Prop(SessionPos.cnDivisionNr, lDivisionNrTarget);


        int lAccountID = 0;     // Gegenkonto
        if (bLoss)
        {
            // When bLoss is set, this debtor path reads the fixed account named 'CurrWin' for the
            // target division. A missing account returns false.
            lAccountID = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts",
                "AccountName='CurrWin' AND DivisionNr=" + lDivisionNrTarget, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lAccountID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursgewinne nicht angegeben."));
                return false;
            }
        }
        else
        {
            // Otherwise it reads the account named 'CurrLoss'.
            lAccountID = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts",
                "AccountName='CurrLoss' AND DivisionNr=" + lDivisionNrTarget, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lAccountID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursverluste nicht angegeben."));
                return false;
            }
        }
        DateTime dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;
        string sOpenItemNr = rs.get_Item("OpenItemNr").sValue;
        int lCustomerId= rs.get_Item("CustomerID").lValue;
        int lBookingTemplateID = 0;
        // Document number = item number. The dates and period follow the client's booking date.
        opSessionpos.oMember.set_Prop(SessionPos.cnDocumentNumber, sOpenItemNr);
        opSessionpos.oMember.set_Prop(SessionPos.cnDocumentDate, dtBookingDate);
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingDate, dtBookingDate);
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingPeriod, Period.glDate2Period(oClientInfo, dtBookingDate));
        opSessionpos.oMember.set_Prop(SessionPos.cnUserName, oClientInfo.oClientProperties.sCurrentUser);
        if (bLoss)
        {
            // With bLoss, the debtor is debited and the fixed account credited, and the
            // 'BookingTemplateIDOpenItemCurrRateWinDebt' setting of the item's division is read.
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lCustomerId);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
            lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingTemplateIDOpenItemCurrRateWinDebt'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }
        else
        {
            // Without bLoss, the fixed account is debited, the debtor credited, and the
            // '…CurrRateLossDebt' template setting is read.
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lAccountID);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeDebitor);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lCustomerId);
            lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingTemplateIDOpenItemCurrRateLossDebt'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        // The foreign amount is 0 and only the internal amount carries the difference, so the
        // foreign balance of the item stays at 0. Example: 0 USD, 3 internal.
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, 0);
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingAmountInternal, cAmountInt);
        opSessionpos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);
        //set so that we keep value as we instructed (amount)
        //do not reset it at bInitTemplateValues()
        opSessionpos.oMember.set_Prop(SessionPos.cnFixCurrAmount, true);

        //Buchungsschablone für Mehrsteuersätze
        if (lBookingTemplateID == 0)
        {
            // With no template configured, the template is derived from the accounts. Failure
            // returns false after the session has already been created.
            if(!opSessionpos.bInitTemplateValuesFromAccounts(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Kursdiffenz-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
                return false;
            }
        }
        else
        {
            // A configured template that cannot be applied returns false with a message specific
            // to exchange-rate bookings.
            if (!opSessionpos.bInitTemplateValues(oClientInfo, lBookingTemplateID))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone für die Kursdifferenzbuchung."));
                return false;
            }
        }

        // The reference fields (entity OPDebtorOpenItemChange, item ID, sub ID in ReferenceID2)
        // and the source value are what gbDeleteOpenItemCombineCurrRateWinLoss queries later.
        // Changing them here breaks that lookup.
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingText, Dictionary.gsTranslate(oClientInfo, "Kursdifferenzbuchung OP-Verrechnung") + " " + sOpenItemNr);
        opSessionpos.oMember.set_Prop(SessionPos.cnSessionPosSource, SessionPos.cnMemberValueSessionPosSourceSet);
        opSessionpos.oMember.set_Prop(SessionPos.cnReferenceEntityID,(int)wfEnumEntityIdentifiers.OPDebtorOpenItemChange);
        opSessionpos.oMember.set_Prop(SessionPos.cnReferenceRecordID, lOpenItemID);
        opSessionpos.oMember.set_Prop(SessionPos.cnReferenceID2, lOpenItemSubID);
        // Tax key 0: the difference is booked without tax, then recalculated.
        opSessionpos.oMember.set_Prop(SessionPos.cnTaxKey, 0);
        opSessionpos.bRecalc(oClientInfo);
        

        // A failed save adds a message naming the item. No position cleanup is done here.
        bool bRet = opSessionpos.bSave(oClientInfo, true, true);
        if (!bRet)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Kursdifferenzbuchung des Offenen Posten.") + " " + sOpenItemNr);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Offene Posten Verbindlichkeiten mit Kursdifferenz und dadurch mit Ausgangsrechnung ergibt 0 in Fremdwährung und auf Null stellen
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemID">Kreditor-Offener Posten ID</param>
    /// <param name="lOpenItemSubID">Offener Posten Splitt ID</param>
    public static bool gbBookOpenItemCombineCredCurrRateWinLoss(ClientInfo oClientInfo, int lOpenItemID, int lOpenItemSubID)
    {
        // OP laden und prüfen ob Internal-Werte Differenz hat und Original-Werte 0 sind
        Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo,
            "SumInvoiced, SumPayed, SumCashDiscount, SumInvoicedInternal, SumPayedInternal, SumCashDiscountInternal, CurrUnit, SupplierID, DivisionNr, OpenItemNr",
            "tdOpenItemsCredMain", "OpenItemID=" + lOpenItemID);
        // Creditor counterpart: books the internal difference of a foreign-currency supplier item
        // whose foreign remainder is already 0.
        if (rs.EOF)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der OP-Daten."));
            return false;
        }
        string sCurrUnit = rs.get_Item("CurrUnit").sValue;
        // Internal-currency items, items with a foreign remainder, and items without an internal
        // difference all return true without booking.
        if (sCurrUnit.ToLower() == Currencies.gsCurrUnitInternal(oClientInfo, -1).ToLower())
            return true;

        decimal cAmount = rs.get_Item("SumInvoiced").cValue - rs.get_Item("SumPayed").cValue - rs.get_Item("SumCashDiscount").cValue;
        if (cAmount != 0)       // nur wenn Original-Werte 0
            return true;

        decimal cAmountInt = rs.get_Item("SumInvoicedInternal").cValue - rs.get_Item("SumPayedInternal").cValue - rs.get_Item("SumCashDiscountInternal").cValue;
        if (cAmountInt == 0)    // nur wenn Internal-Werte nicht 0
            return true;

        // The item's division keys the creditor journal setting. A missing journal aborts.
        int lDivisionNr = rs.get_Item("DivisionNr").lValue;
        int lJournalID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
            "Setting='BookingJournalIDPaymentCred' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lJournalID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Das Buchungsjournal für die Übergabe der Kreditorenzahlungen ist nicht konfiguriert."));
            return false;
        }

        // Mandant aus OP?
        int lDivisionNrTarget;
        // Target division: the item division when the general property is set, else the
        // 'BookingDivision' setting, with a fallback to the item division.
        bool bUseOPDivisionNr = GeneralProperties.gbGetGeneralProperty(oClientInfo, PublicStrings.GP_AccountingBookingsUseOPDivisionNr, false);
        if (bUseOPDivisionNr)
            lDivisionNrTarget = lDivisionNr;
        else
            lDivisionNrTarget = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingDivision' AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        if (lDivisionNrTarget == 0)
            lDivisionNrTarget = lDivisionNr;

        bool bAddBookingProtocol = false;
        // Opens a CredOpClearing session dated with the client's booking date and current period.
        int lSessionID = SessionMethods.glCreateNewSession(oClientInfo,
           Dictionary.gsTranslate(oClientInfo, "Offene Posten Kreditoren ausbuchen"),
           (int)wfEnumBookingJournalTypes.CredOpClearing, lDivisionNrTarget, lJournalID, oClientInfo.oClientProperties.dtBookingDate,
           oClientInfo.oClientProperties.lCurrentPeriod, "", out bAddBookingProtocol);
        if (lSessionID == 0)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Anlage der Buchungssitzung für die Kursdifferenzbuchung."));
            return false;
        }

        // Buchung internes Währungsformat
        bool bLoss = false;
        // A negative internal remainder sets bLoss and the amount is made positive.
        if (cAmountInt < 0)
        {
            bLoss = true;
            cAmountInt = -cAmountInt;
        }
        SessionPos opSessionpos = new SessionPos();
        opSessionpos.bInitSessionValues(oClientInfo, lSessionID);
        opSessionpos.oMember.set_Prop(SessionPos.cnSessionID, lSessionID);
        opSessionpos.oMember.set_Prop(SessionPos.cnDivisionNr, lDivisionNrTarget);

        int lAccountID = 0;     // Gegenkonto
        if (bLoss)
        {
            // When bLoss is set, this creditor path reads the account named 'CurrLoss'. Otherwise
            // it reads 'CurrWin', and a missing account returns false.
            lAccountID = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts",
                "AccountName='CurrLoss' AND DivisionNr=" + lDivisionNrTarget, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lAccountID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursverluste nicht angegeben."));
                return false;
            }
        }
        else
        {
            lAccountID = DataMethods.glGetDBValue(oClientInfo, "ImpersonalAccountID", "tdBookingAccounts",
                "AccountName='CurrWin' AND DivisionNr=" + lDivisionNrTarget, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lAccountID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Festkonto für Kursgewinne nicht angegeben."));
                return false;
            }
        }
        DateTime dtBookingDate = oClientInfo.oClientProperties.dtBookingDate;
        string sOpenItemNr = rs.get_Item("OpenItemNr").sValue;
        int lSupplierID = rs.get_Item("SupplierID").lValue;
        int lBookingTemplateID = 0;
        // The item number becomes the document number, and the dates follow the client's booking
        // date.
        opSessionpos.oMember.set_Prop(SessionPos.cnDocumentNumber, sOpenItemNr);
        opSessionpos.oMember.set_Prop(SessionPos.cnDocumentDate, dtBookingDate);
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingDate, dtBookingDate);
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingPeriod, Period.glDate2Period(oClientInfo, dtBookingDate));
        opSessionpos.oMember.set_Prop(SessionPos.cnUserName, oClientInfo.oClientProperties.sCurrentUser);
        if (bLoss)
        {
            // With bLoss, the fixed account is debited and the supplier credited, using the
            // '…CurrRateLossCred' template setting.
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lAccountID);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeCreditor);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lSupplierID);
            lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingTemplateIDOpenItemCurrRateLossCred'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }
        else
        {
            // Without bLoss, the supplier is debited and the fixed account credited, using the
            // '…CurrRateWinCred' template setting.
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccountType, wfEnumAccountTypes.wfEnumAccountTypeCreditor);
            opSessionpos.oMember.set_Prop(SessionPos.cnDebitAccount, lSupplierID);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccountType, wfEnumAccountTypes.wfEnumAccountTypeImpersonal);
            opSessionpos.oMember.set_Prop(SessionPos.cnCreditAccount, lAccountID);
            lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings",
                "Setting='BookingTemplateIDOpenItemCurrRateWinCred'  AND DivisionNr=" + lDivisionNr, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        // A foreign amount of 0 with a fixed internal amount keeps the foreign balance at 0 while
        // correcting the internal one.
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingAmount, 0);
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingAmountInternal, cAmountInt);
        opSessionpos.oMember.set_Prop(SessionPos.cnCurrUnit, sCurrUnit);
        //set so that we keep value as we instructed (amount)
        //do not reset it at bInitTemplateValues()
        opSessionpos.oMember.set_Prop(SessionPos.cnFixCurrAmount, true);

        //Buchungsschablone für Mehrsteuersätze
        if (lBookingTemplateID == 0)
        {
            // A derived or configured template is applied. Either failure returns false.
            if (!opSessionpos.bInitTemplateValuesFromAccounts(oClientInfo))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Buchungsschablone. Es wurde keine Kursdiffenz-Schablone angegeben und die automatische Ermittlung lieferte kein eindeutiges Ergebnis."));
                return false;
            }
        }
        else
        {
            if (!opSessionpos.bInitTemplateValues(oClientInfo, lBookingTemplateID))
            {
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone für die Kursdifferenzbuchung."));
                return false;
            }
        }

        // The entity OPCreditorOpenItemChange plus the item and sub IDs let the delete method find
        // this position again.
        opSessionpos.oMember.set_Prop(SessionPos.cnBookingText, Dictionary.gsTranslate(oClientInfo, "Kursdifferenzbuchung OP-Verrechnung") + " " + sOpenItemNr);
        opSessionpos.oMember.set_Prop(SessionPos.cnSessionPosSource, SessionPos.cnMemberValueSessionPosSourceSet);
        opSessionpos.oMember.set_Prop(SessionPos.cnReferenceEntityID, (int)wfEnumEntityIdentifiers.OPCreditorOpenItemChange);
        opSessionpos.oMember.set_Prop(SessionPos.cnReferenceRecordID, lOpenItemID);
        opSessionpos.oMember.set_Prop(SessionPos.cnReferenceID2, lOpenItemSubID);
        opSessionpos.oMember.set_Prop(SessionPos.cnTaxKey, 0);
        // Tax key 0, then recalculation before saving.
        opSessionpos.bRecalc(oClientInfo);


        // A save failure is reported with the item number.
        bool bRet = opSessionpos.bSave(oClientInfo, true, true);
        if (!bRet)
        {
            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Kursdifferenzbuchung des Offenen Posten.") + " " + sOpenItemNr);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Wurde der OP auf 0 gestellt durch Kursdifferenzen beim Aufrufen der Methode gbBookOpenItemCombineDebtCurrRateWinLoss
    /// dann wenn der OP nicht wie vorgesehen dauernd in Fremdwährung bleibt sondern auf die Basiswährung 
    /// umbewertet wird (durch Belege von verschiedenen Währungen z.B.) muss er wieder auf neutral gestellt werden
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemSubIDSource">ID des Offener Posten Splitt</param>
    /// <param name="lOpenItemSubIDTarget">ID des Offener Posten Splitt der die Umbewertung auslöst</param>
    public static bool gbDeleteOpenItemCombineDebtCurrRateWinLoss(ClientInfo oClientInfo, int lOpenItemSubIDSource, int lOpenItemSubIDTarget)
    {
        // Debtor wrapper: only the entity ID that the position search uses differs from the
        // creditor wrapper.
        return gbDeleteOpenItemCombineCurrRateWinLoss(oClientInfo, (int)wfEnumEntityIdentifiers.OPDebtorOpenItemChange, lOpenItemSubIDSource, lOpenItemSubIDTarget);
    }
        
    /// <summary>
    /// Wurde der OP auf 0 gestellt durch Kursdifferenzen beim Aufrufen der Methode gbBookOpenItemCombineCredCurrRateWinLoss
    /// dann wenn der OP nicht wie vorgesehen dauernd in Fremdwährung bleibt sondern auf die Basiswährung 
    /// umbewertet wird (durch Belege von verschiedenen Währungen z.B.) muss er wieder auf neutral gestellt werden
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lOpenItemSubIDSource">ID des Offener Posten Splitt</param>
    /// <param name="lOpenItemSubIDTarget">ID des Offener Posten Splitt der die Umbewertung auslöst</param>
    public static bool gbDeleteOpenItemCombineCredCurrRateWinLoss(ClientInfo oClientInfo, int lOpenItemSubIDSource, int lOpenItemSubIDTarget)
    {
        // Creditor wrapper, searching positions stored with OPCreditorOpenItemChange.
        return gbDeleteOpenItemCombineCurrRateWinLoss(oClientInfo, (int)wfEnumEntityIdentifiers.OPCreditorOpenItemChange, lOpenItemSubIDSource, lOpenItemSubIDTarget);
    }

    /// <summary>
    /// Wurde der OP auf 0 gestellt durch Kursdifferenzen beim Aufrufen der Methode gbBookOpenItemCombineCurrRateWinLoss
    /// dann wenn der OP nicht wie vorgesehen dauernd in Fremdwährung bleibt sondern auf die Basiswährung 
    /// umbewertet wird (durch Belege von verschiedenen Währungen z.B.) muss er wieder auf neutral gestellt werden
    /// </summary>
    /// <param name="oClientInfo">ClientInfo</param>
    /// <param name="lEntityID">ID der Entity</param>
    /// <param name="lOpenItemSubIDSource">ID des Offener Posten Splitt</param>
    /// <param name="lOpenItemSubIDTarget">ID des Offener Posten Splitt der die Umbewertung auslöst</param>
    public static bool gbDeleteOpenItemCombineCurrRateWinLoss(ClientInfo oClientInfo, int lEntityID, int lOpenItemSubIDSource, int lOpenItemSubIDTarget)
    {
        // Looks for the fixed-set position stored for the source sub ID first and falls back to
        // the target sub ID. The search keys (SessionPosSource, ReferenceEntityID, ReferenceID2)
        // must match what the booking methods write. Example: no position for source 12 but one
        // for target 15 → the target's PosID is used.
        int lBookingPosID = DataMethods.glGetDBValue(oClientInfo, "PosID", "tdBookingSessionPos", "SessionPosSource=" + (int)BasicStates.SessionSourceValue.FixSet + " AND ReferenceEntityID=" + lEntityID + " AND ReferenceID2=" + lOpenItemSubIDSource);
        if (lBookingPosID == 0)
            lBookingPosID = DataMethods.glGetDBValue(oClientInfo, "PosID", "tdBookingSessionPos", "SessionPosSource=" + (int)BasicStates.SessionSourceValue.FixSet + " AND ReferenceEntityID=" + lEntityID + " AND ReferenceID2=" + lOpenItemSubIDTarget);
        // If no position is found under either sub ID, there is nothing to reverse, and the method
        // returns true.
        if (lBookingPosID != 0)
        {
            SessionPos oSessionPos = new SessionPos();
            // The position is loaded first, because the undo step works on the loaded object.
            if (!oSessionPos.bLoad(oClientInfo, lBookingPosID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden der Buchungsposition."));
                return false;
            }
            // The undo runs before the delete. Each failure returns false with its own message,
            // and steps already done are not reverted.
            if(!oSessionPos.bUndoProcess(oClientInfo, (int)BasicStates.SessionSourceValue.FixSet))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Rücksetzen der Buchungsposition."));
                return false;
            }
            // Deletes the position with the same FixSet source value that was used for the search
            // and the undo.
            if(!SessionPos.bDelete(oClientInfo, lBookingPosID, (int)BasicStates.SessionSourceValue.FixSet))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen der Buchungsposition."));
                return false;
            }
        }
        return true;
    }
} // OpenItemBooking
