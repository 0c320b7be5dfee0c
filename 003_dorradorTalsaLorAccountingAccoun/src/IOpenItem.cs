using System;
using System.Collections.Generic;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>A record read from an SNC import file (customer or supplier open item, or a G/L line) that books itself as a session position.</summary>
    public interface IOpenItem
    {
        int glCreateSessionPos(ClientInfo oClientInfo, string sSessionDesc, int lBookingJournalID, ref int lSessionID, bool bConvertNumber, int lAccountNumberLength, int lTemplateID, int lBookingDate, DateTime dtBookingDate);

        List<BaseItem> Items();
    }
}
