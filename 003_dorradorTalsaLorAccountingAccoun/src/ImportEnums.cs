namespace dorrador.TalsaLor.Accounting.AccountingImport
{
    /// <summary>Account type of an imported side: taken from the account (customer, supplier or impersonal account).</summary>
    public enum wfEnumFinanceDocType
    {
        wffdtOpenItem = 0
    }

    /// <summary>Booking date of imported rows: the date of the dialog, or the order (document) date of the row.</summary>
    public enum wfEnumKBestImportBookingDateType
    {
        wfekitOrderDate = 1
    }

    /// <summary>Session type of the sessions an SNC open item import books into.</summary>
    public enum wfEnumActions
    {
        action13_kreditorenOffenpostenImport = 13
    }
}
