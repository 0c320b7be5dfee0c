using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>A bank statement read for the import: one DynamicObject per booking (dates, ValuePayed, CurrUnit, RefText, counter account).</summary>
    public interface IDocument
    {
        List<DynamicObject> ParameterList(ClientInfo oClientInfo);
    }
}
