namespace dorrador.TalsaLor.Purchase.OrderTools
{
    /// <summary>States of records handed to the stock sessions.</summary>
    public static class RecordEvents
    {
        /// <summary>RSCreated: new, not yet processed (stock session PosState 0).</summary>
        public enum wfEnumRecordStates { RSCreated = 0 }
    }
}
