/*
 * A journal line is kept as loose properties in oMember and written to tdBookingJournalPos through
 * JournalRecords.gbSave, the same path the tax and cost lines use with their own tables.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>A journal line (tdBookingJournalPos); bSave gives a new line its PosID and writes the columns of oMember.</summary>
    public class JournalPos
    {
        /// <summary>
        /// Property names for oMember; sPosID must stay "PosID", the key gbSave reads and updates
        /// by.
        /// </summary>
        public const string sPosID = "PosID", sJournalID = "JournalID", sSessionPosID = "SessionPosID", sDivisionNr = "DivisionNr", sJournalPosType = "JournalPosType";
        public const string sAccountID = "AccountID", sAccountType = "AccountType", sContraAccountID = "ContraAccountID", sContraAccountType = "ContraAccountType";
        public const string sBookingDate = "BookingDate", sBookingPeriod = "BookingPeriod", sBookingText = "BookingText", sBookingMemo = "BookingMemo";
        public const string sDocumentDate = "DocumentDate", sDocumentNumber = "DocumentNumber", sDocumentNumber2 = "DocumentNumber2", sEUTriangularTrade = "EUTriangularTrade";
        public const string sCurrUnit = "CurrUnit", sCurrRate = "CurrRate", sDebitAmount = "DebitAmount", sDebitAmountInternal = "DebitAmountInternal";
        public const string sBalanceCarry = "BalanceCarry", sBalanceCarryInternal = "BalanceCarryInternal", sTaxType = "TaxType", sTaxKey = "TaxKey";
        public const string sTaxAmount = "TaxAmount", sTaxAmountInternal = "TaxAmountInternal";

        public DynamicObject oMember { get; } = new DynamicObject();

        /// <summary>
        /// PosID 0 inserts under the next RecordID and keeps it in oMember, so a second call
        /// updates that row; errors land in oClientInfo.oErrors.
        /// </summary>
        public bool bSave(ClientInfo oClientInfo) => JournalRecords.gbSave(oClientInfo, oMember, "tdBookingJournalPos");
    }
}
