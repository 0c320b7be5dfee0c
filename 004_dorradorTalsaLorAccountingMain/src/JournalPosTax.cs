using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>Tax part of a journal line (tdBookingJournalPosTax: net, tax, gross per tax key).</summary>
    public class JournalPosTax
    {
        public const string sJournalPosID = "JournalPosID", sSessionPosID = "SessionPosID", sSplitPosID = "SplitPosID", sTaxType = "TaxType", sTaxKey = "TaxKey";
        public const string sNetAmount = "NetAmount", sNetAmountInternal = "NetAmountInternal", sTaxAmount = "TaxAmount", sTaxAmountInternal = "TaxAmountInternal";
        public const string sGrossAmount = "GrossAmount", sGrossAmountInternal = "GrossAmountInternal", sPosFlags = "PosFlags", sPrePayment = "PrePayment";

        /// <summary>PosFlags bits; SkontoLink marks the tax of a cash discount.</summary>
        public enum JournalPosTaxFlags
        {
            SkontoLink = 1,
            DeductibleBusinessExpense = 2
        }

        public DynamicObject oMember { get; } = new DynamicObject();

        public bool bSave(ClientInfo oClientInfo) => JournalRecords.gbSave(oClientInfo, oMember, "tdBookingJournalPosTax");
    }
}
